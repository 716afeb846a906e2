/*
 * Exposes a per-call WCF service that takes a JSON envelope, picks a directory operation from its
 * request name and returns that operation's result as a string. Send parses the envelope and
 * either ends the process for a restart request or passes the name, credentials and parameters to
 * MSADRequests, which tries the known names one after another in a fixed order. Most operations
 * run through a DatabaseRepository built on an AuthenticateRepository. That repository is cached
 * in a static concurrent dictionary keyed by server, user name and password, so sign-ins outlive
 * the per-call service instances. Failures inside MSADRequests come back as a JSON object with a
 * single Error field rather than as exceptions.
 */
namespace MSAD
{
    using CloudConnectorBase.Abstract;
    using CloudConnectorBase.Logger;
    using MSAD.Repository;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using ConnectMyApps.Repositories;

    /// <summary>
    /// Service for Processing Messages.
    /// </summary>
    [ServiceBehaviorAttribute(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple, MaxItemsInObjectGraph = 2147483647)]
    public class ApiMessageService : IApiMessageService
    {
        /// <summary>
        /// Authenticate Repo.
        /// </summary>
        private static ConcurrentDictionary<string, AuthenticateRepository> _auth = new ConcurrentDictionary<string, AuthenticateRepository>();

        /// <summary>
        /// The Send.
        /// </summary>
        /// <param name="message">The message<see cref="string"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        public string Send(string message)
        {
            // The message must be a JSON object. JObject.Parse throws on anything else, and Send
            // has no catch, so such errors leave the method instead of coming back as an Error
            // reply.
            JObject parsed = JObject.Parse(message);
            var requestName = (string)parsed["RequestName"];
            // Credentials and Parameters are read as objects. A missing key yields null, and a
            // non-object value makes the cast throw here, before any dispatch.
            var creds = (JObject)parsed["Credentials"];
            var parameters = (JObject)parsed["Parameters"];
            // The restart check is an exact, case-sensitive comparison made before MSADRequests. A
            // name such as "Restart" is therefore not a restart and goes to the dispatcher like
            // any other name.
            if (requestName == "restart")
            {
                // Environment.Exit does not return, so the empty string below is not reached when
                // the exit succeeds.
                this.restart();
                return string.Empty;
            }

            // Every other name goes to the dispatcher, including a null one. A null name fails
            // there on ToLower and comes back as an Error reply from the outer catch.
            return this.MSADRequests(requestName, creds, parameters);
        }

        /// <summary>
        /// The process request.
        /// </summary>
        /// <param name="requestName">The requestName<see cref="string"/>.</param>
        /// <param name="creds">The creds<see cref="JObject"/>.</param>
        /// <param name="parameters">The parameters<see cref="JObject"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        public string MSADRequests(string requestName, JObject creds, JObject parameters)
        {
            // Everything below runs inside this outer try. A failure not handled by a branch, such
            // as a null request name or a null Credentials object, becomes an Error reply from the
            // final catch.
            try
            {
                // Globals.Log gates only the request and success logging. Every exception path and
                // the unmatched-name case log whatever the flag says.
                if (Globals.Log)
                {
                    DirectoryLogger.Log("Request Received ", "Request: " + requestName);
                    // The null-conditional keeps a missing Parameters object from failing the log
                    // call itself.
                    DirectoryLogger.Log("Parameters", parameters?.ToString());
                }

                // Ping is matched by equality after lower-casing, unlike the Contains checks
                // below. It is tested before credentials are read, so it needs no Credentials
                // object.
                if (requestName.ToLower() == "ping")
                {
                    try
                    {
                        // The reply carries a Result of true and the host's machine name, for
                        // example {"Result": true, "MachineName": "HOST1"}.
                        return new JObject
                        {
                            { "Result", true },
                            { "MachineName", Environment.MachineName }
                        }.ToString();
                    }
                    catch (Exception e)
                    {
                        // JsonObjectSerializerHelper turns the exception into the text placed in
                        // the Error field. Every branch ends with this same pattern.
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at Ping ", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }
                // A missing server becomes an empty string, so the session key always has a string
                // first element. User name and password stay null when absent.
                var server = (string)creds["server"] ?? string.Empty;
                var username = (string)creds["username"];
                var password = (string)creds["password"];
                // For example, server "dc1", user "u" and password "p" give the key
                // ["dc1","u","p"]. Changing any one of the three yields another cache entry and
                // another sign-in.
                var sessionKey = SessionKey(server, username, password);
                // The branches below match with Contains on the lower-cased name, so their order
                // matters. A longer name must be tested before any shorter name it contains, or
                // the shorter branch would take it. "exportselectedpropertiesbydate" also contains
                // "exportselectedproperties" and "export", and reaches its own branch only because
                // it comes first. A name like "myexportjob" also matches a branch.
                if (requestName.ToLower().Contains("raw_auth"))
                {
                    try
                    {
                        // Removing the old entry first means a failed sign-in leaves no session
                        // cached for this key. The new repository is stored only after
                        // Authenticate returns without throwing.
                        _auth.TryRemove(sessionKey, out _);
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        var result = rs.Authenticate();
                        // Assigning by index replaces any entry another request stored for the
                        // same key since the removal above.
                        _auth[sessionKey] = rs;
                        // Unlike the authenticate branch, this returns the Authenticate result on
                        // its own, without a Result wrapper, and logs nothing on success.
                        return result.ToString();
                    }
                    catch (Exception e)
                    {
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at raw_auth ", emsg);
                        // A failed raw sign-in leaves the key absent from the cache. The next data
                        // request for these credentials therefore signs in again on its own.
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // Forces a fresh sign-in even when a session is cached, using the same
                // remove-then-store order as raw_auth.
                if (requestName.ToLower().Contains("authenticate"))
                {
                    try
                    {
                        _auth.TryRemove(sessionKey, out _);
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        var result = rs.Authenticate();
                        _auth[sessionKey] = rs;

                        JObject response = new JObject();
                        // The Authenticate result is wrapped as {"Result": ...}. This is the only
                        // branch that shapes its reply this way.
                        response["Result"] = result;

                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + response.ToString());
                        }

                        return response.ToString();

                    }
                    catch (Exception e)
                    {
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at Authenticate ", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // Each data branch from here reuses the cached repository for the key and signs in
                // only on a miss. The check and the store are separate steps, so two concurrent
                // first requests for one key can both sign in, and the later store replaces the
                // earlier one.
                if (requestName.ToLower().Contains("exportselectedpropertiesbydate"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            // If this sign-in throws, nothing is cached and control goes to the
                            // catch below, which signs in once more.
                            AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                            rs.Authenticate();
                            _auth[sessionKey] = rs;
                        }

                        // data may be a JSON string or a nested object. ToString yields the raw
                        // text of a string value and the JSON of an object, and both parse here.
                        // Its properties member must be an array: any other type makes the cast
                        // throw, and a missing one fails in ToObject below.
                        JArray propArray = (JArray)JObject.Parse(parameters["data"].ToString())["properties"];
                        var ldap = (string)parameters["ldap"];
                        var exportByDate = (string)parameters["date"];
                        // dateType is passed through as given and may be null here. Only the
                        // exportbydate branch supplies a default.
                        var exportByDateType = (string)parameters["dateType"];
                        // For example, a properties array ["mail","title"] becomes a two-element
                        // string array naming the attributes to export.
                        string[] exportProperties = propArray.ToObject<string[]>();
                        // Reading _auth again, rather than keeping the repository from the miss
                        // block, also picks up an entry stored by another request in the meantime.
                        var result = new DatabaseRepository(_auth[sessionKey]).ExportUsersSelectedPropertiesByDate(ldap, exportByDate, exportProperties, exportByDateType).ToString();

                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }
                        return result;
                    }
                    catch (Exception e)
                    {
                        // On any failure the session for this key is rebuilt and replaced, so the
                        // next request starts from a fresh sign-in. The current request still
                        // returns an Error and is not retried. If this sign-in throws too, the
                        // outer catch produces the reply instead.
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        // Errors here are logged under the CreateUpdate label, which the
                        // selected-properties, update and create branches also use.
                        DirectoryLogger.Log("Exception at CreateUpdate ", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // Same as the dated variant without the date filter. It must come after that
                // branch, whose name contains this one.
                if (requestName.ToLower().Contains("exportselectedproperties"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                            rs.Authenticate();
                            _auth[sessionKey] = rs;
                        }

                        // Parsed the same way as in the dated variant: data as a string or object
                        // holding a properties array.
                        JArray propArray = (JArray)JObject.Parse(parameters["data"].ToString())["properties"];

                        var ldap = (string)parameters["ldap"];
                        string[] exportProperties = propArray.ToObject<string[]>();
                        var result = new DatabaseRepository(_auth[sessionKey]).ExportUsersSelectedProperties(ldap, exportProperties).ToString();

                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }
                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at CreateUpdate ", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // Tested before exportorgunits, exportgroups and the plain export branch, since
                // every one of these names also contains "export".
                if (requestName.ToLower().Contains("exportbydate"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository repository = new AuthenticateRepository(server, username, password);
                            repository.Authenticate();
                            _auth[sessionKey] = repository;
                        }
                        
                        var ldap = (string)parameters["ldap"];
                        var exportByDate = (string)parameters["date"];
                        var exportByDateType = (string)parameters["dateType"];
                        // A missing dateType defaults to "modified". Any value given, including an
                        // empty string, is passed on unchanged.
                        if (exportByDateType == null)
                        {
                            exportByDateType = "modified";
                        }
                        var result = new DatabaseRepository(_auth[sessionKey]).ExportUsersByDate(ldap, exportByDate, exportByDateType).ToString();

                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }
                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at Export By Date ", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // Reads only ldap from the parameters. Like the other export branches, it must
                // come before the plain export test.
                if (requestName.ToLower().Contains("exportorgunits"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository repository = new AuthenticateRepository(server, username, password);
                            repository.Authenticate();
                            _auth[sessionKey] = repository;
                        }
                        
                        var ldap = (string)parameters["ldap"];
                        var result = new DatabaseRepository(_auth[sessionKey]).ExportOrgUnits(ldap).ToString();

                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }
                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        // The Export Org Units label is also used by the exportgroups catch, so
                        // log entries under it can come from either branch.
                        DirectoryLogger.Log("Exception at Export Org Units", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // Follows the same cached-session and recovery pattern as exportorgunits, passing
                // only ldap, but calls ExportGroups.
                if (requestName.ToLower().Contains("exportgroups"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository repository = new AuthenticateRepository(server, username, password);
                            repository.Authenticate();
                            _auth[sessionKey] = repository;
                        }

                        var ldap = (string)parameters["ldap"];
                        var result = new DatabaseRepository(_auth[sessionKey]).ExportGroups(ldap).ToString();

                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }
                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at Export Org Units", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }


                // Catch-all for any remaining name containing "export", after all longer export
                // names have been ruled out. It exports users for the given ldap.
                if (requestName.ToLower().Contains("export"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository repository = new AuthenticateRepository(server, username, password);
                            repository.Authenticate();
                            _auth[sessionKey] = repository;
                        }
                        
                        var ldap = (string)parameters["ldap"];
                        var result = new DatabaseRepository(_auth[sessionKey]).ExportUsers(ldap).ToString();

                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }
                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at Export ", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // moveuserou reads the object GUID and the target OU path from the parameters.
                // Missing keys pass null to the repository.
                if (requestName.ToLower().Contains("moveuserou"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                            rs.Authenticate();
                            _auth[sessionKey] = rs;
                        }

                        var objectGuid = (string)parameters["objectGuid"];
                        var ouPath = (string)parameters["ouPath"];
                        var result = new DatabaseRepository(_auth[sessionKey]).MoveUserOU(objectGuid, ouPath).ToString();
                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at Move User OU", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // Must precede getuser, which getusermvfield contains.
                if (requestName.ToLower().Contains("getusermvfield"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                            rs.Authenticate();
                            _auth[sessionKey] = rs;
                        }

                        var userObjectId = (string)parameters["objectid"];
                        var mvFieldName = (string)parameters["mvFieldName"];
                        // objectid and mvFieldName are read as strings and passed straight to
                        // GetUserMultiValueField.
                        var result = new DatabaseRepository(_auth[sessionKey]).GetUserMultiValueField(userObjectId, mvFieldName).ToString();
                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at GetUser", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // getuser passes parameter and matchUsersBy through unchanged. Either may be null
                // when absent.
                if (requestName.ToLower().Contains("getuser"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                            rs.Authenticate();
                            _auth[sessionKey] = rs;
                        }

                        var parameter = (string)parameters["parameter"];
                        var matchUsersBy = (string)parameters["matchUsersBy"];
                        var result = new DatabaseRepository(_auth[sessionKey]).GetUser(parameter, matchUsersBy).ToString();
                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at GetUser", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // disableuser and enableuser each take a single guid. Neither name contains the
                // other, so their order does not affect matching.
                if (requestName.ToLower().Contains("disableuser"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                            rs.Authenticate();
                            _auth[sessionKey] = rs;
                        }

                        var guid = (string)parameters["guid"];
                        var result = new DatabaseRepository(_auth[sessionKey]).DisableUser(guid).ToString();
                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at Disable User", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                if (requestName.ToLower().Contains("enableuser"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                            rs.Authenticate();
                            _auth[sessionKey] = rs;
                        }

                        var guid = (string)parameters["guid"];
                        var result = new DatabaseRepository(_auth[sessionKey]).EnableUser(guid).ToString();
                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        // This branch's errors are logged under the Disable User label as well.
                        DirectoryLogger.Log("Exception at Disable User", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // Must precede updateuser, which updateusermvfield contains. Here data is parsed
                // as a JSON array.
                if (requestName.ToLower().Contains("updateusermvfield"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                            rs.Authenticate();
                            _auth[sessionKey] = rs;
                        }

                        // As with properties above, data may arrive as a JSON string or an array.
                        // JArray.Parse throws if the text is not an array, and a missing data key
                        // fails on ToString; both end in the catch.
                        var data = JArray.Parse(parameters["data"].ToString());
                        var result = new DatabaseRepository(_auth[sessionKey]).UpdateUserMultiValueField(data).ToString();

                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at CreateUpdate ", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // updateuser passes the whole data array to UpdateUsers in one call.
                if (requestName.ToLower().Contains("updateuser"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                            rs.Authenticate();
                            _auth[sessionKey] = rs;
                        }

                        var data = JArray.Parse(parameters["data"].ToString());
                        var result = new DatabaseRepository(_auth[sessionKey]).UpdateUsers(data).ToString();

                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at CreateUpdate ", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // The group membership branches read a data object with groupPath and userPath
                // members. Here data must parse as an object, not an array.
                if (requestName.ToLower().Contains("addusertogroup"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                            rs.Authenticate();
                            _auth[sessionKey] = rs;
                        }
                        
                        var data = JObject.Parse(parameters["data"].ToString());
                        var groupPath = (string)data["groupPath"];
                        var userPath = (string)data["userPath"];
                        var result = new DatabaseRepository(_auth[sessionKey]).AddGroupMember(groupPath, userPath).ToString();

                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at AddUserToGroup ", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // Mirrors addusertogroup and calls RemoveGroupMember with the same two paths.
                if (requestName.ToLower().Contains("removeuserfromgroup"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                            rs.Authenticate();
                            _auth[sessionKey] = rs;
                        }

                        var data = JObject.Parse(parameters["data"].ToString());
                        var groupPath = (string)data["groupPath"];
                        var userPath = (string)data["userPath"];
                        var result = new DatabaseRepository(_auth[sessionKey]).RemoveGroupMember(groupPath, userPath).ToString();

                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at RemoveUserFromGroup ", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

                // createuser is tested last, so any name containing "createuser" but none of the
                // earlier keys ends up here.
                if (requestName.ToLower().Contains("createuser"))
                {
                    try
                    {
                        if (!_auth.ContainsKey(sessionKey))
                        {
                            AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                            rs.Authenticate();
                            _auth[sessionKey] = rs;
                        }

                        // data is the array of users to create, parsed the same way as for
                        // updateuser.
                        var data = JArray.Parse(parameters["data"].ToString());

                        var ldap = (string)parameters["ldap"];
                        // The explicit bool cast throws when enableNewUsers is missing or not
                        // convertible. The flag is therefore required, and without it the request
                        // returns an Error reply.
                        var enableNewUsers = (bool)parameters["enableNewUsers"];
                        var result = new DatabaseRepository(_auth[sessionKey]).CreateUsers(data, enableNewUsers, ldap).ToString();
                        if (Globals.Log)
                        {
                            DirectoryLogger.Log("Request Processed ", "Request: " + requestName + "\n\n" + result);
                        }

                        return result;
                    }
                    catch (Exception e)
                    {
                        AuthenticateRepository rs = new AuthenticateRepository(server, username, password);
                        rs.Authenticate();
                        _auth[sessionKey] = rs;
                        var emsg = JsonObjectSerializerHelper.Serialize(e);
                        DirectoryLogger.Log("Exception at CreateUpdate ", emsg);
                        return new JObject() { { "Error", emsg } }.ToString();
                    }
                }

            }
            catch (Exception e)
            {
                // The full exception text is logged first, then the serialized form, which also
                // becomes the reply's Error field.
                DirectoryLogger.Log("Request Error ", "Request: " + requestName + "\n\n" + e.ToString());
                var emsg = JsonObjectSerializerHelper.Serialize(e);
                DirectoryLogger.Log("Exception at MSAD Requests ", emsg);
                return new JObject() { { "Error", emsg } }.ToString();
            }

            // Reached only when no branch matched. The miss is logged whatever Globals.Log says,
            // and the reply is an empty JSON array.
            DirectoryLogger.Log("Request Name Not Matched. ", "Request: " + requestName);
            return "[]";
        }

        /// <summary>
        /// Ends the whole host process with exit code 1. Every cached session in _auth is lost,
        /// along with any calls still running.
        /// </summary>
        public void restart()
        {
            Environment.Exit(1);
        }

        /// <summary>
        /// Builds the session cache key for a server and the credentials used to sign in to it.
        /// </summary>
        private static string SessionKey(string server, string username, string password)
        {
            // Serializing the three values as a JSON array escapes quotes and separators, so
            // distinct triples cannot collide: ["a,b","c"] and ["a","b,c"] stay apart. A null
            // value appears as null, distinct from an empty string.
            return JsonConvert.SerializeObject(new[] { server, username, password });
        }
    }
}
