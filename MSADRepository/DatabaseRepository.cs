/*
 * Reads and writes Active Directory objects over LDAP and turns them into and out of Newtonsoft
 * JSON. Every public method builds its own DirectoryEntry from the server, credentials and SSL
 * flag held in _auth, and no directory handle is kept between calls. The export methods run paged
 * subtree searches and flatten each hit into a JObject. The proxyaddresses and extensionname
 * values are joined with '|' and 16-byte binary values become GUID text. The update, create,
 * enable, disable and move methods find a user through GetUserEntry by objectguid and commit
 * changes on the entry it returns, splitting the same '|' strings back into values. Lookups by
 * other attributes go through GetUserEntryJson, which escapes the search value and checks any
 * free-form attribute name before building the filter.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Text;

namespace MSAD.Repository
{
    /// <summary>
    /// Each method creates its own DirectoryEntry and DirectorySearcher objects on every call, so
    /// nothing found or opened by one call is reused by the next.
    /// </summary>
    public class DatabaseRepository
    {
        /// <summary>
        /// Supplies Server, User, Password and SSL. Each method reads them at its start, so a
        /// change made to this object between calls applies from the next call on.
        /// </summary>
        private AuthenticateRepository _auth { get; set; }

        /// <summary>
        /// The disable bit of userAccountControl. DisableUser sets it with |, and EnableUser and
        /// CreateUsers clear it with &amp; ~. Every other bit keeps the value that was read.
        /// </summary>
        private const int ADS_UF_ACCOUNTDISABLE = 0x0002;

        /// <summary>
        /// Only stores the settings object. No connection is made until a method runs.
        /// </summary>
        public DatabaseRepository(AuthenticateRepository auth)
        {
            _auth = auth;
        }

        /// <summary>
        /// Returns every user object under the server root, or under ldapPath when one is given,
        /// with only the attributes named in requiredProperties. Each user becomes one JObject, and
        /// an empty result gives an empty array.
        /// </summary>
        public JArray ExportUsersSelectedProperties(string ldapPath, string[] requiredProperties)
        {
            var serverName = _auth.Server;
            var userName = _auth.User;
            var password = _auth.Password;

            if (!serverName.StartsWith("LDAP://"))
                serverName = "LDAP://" + serverName;

            // An empty or null ldapPath leaves the search rooted at the server's default naming
            // context.
            if (!string.IsNullOrEmpty(ldapPath))
            {
                if (ldapPath.StartsWith("/") == false)
                {
                    ldapPath = "/" + ldapPath;
                }
                serverName = serverName + ldapPath;
            }

            // Create new Active Directory entry.
            using (var entry = new DirectoryEntry(serverName, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
            {
                // Create new DirectorySearcher object on this entry.
                var newSearch = new DirectorySearcher(entry);

                // Set filter to enumerate only users.
                newSearch.Filter = "(&(objectClass=User)(objectCategory=Person))";
                // A nonzero page size makes FindAll fetch results in pages of up to this many
                // entries. Containers holding more users than the server returns in one response
                // still come back in full.
                newSearch.PageSize = 10000;

                // Specify LDAP attributes to be fetched.
                if (requiredProperties != null && requiredProperties.Length > 0)
                {
                    // Once any name is added, the search returns only those attributes. With none
                    // added it returns every attribute that has a value. The names are passed
                    // through unchecked.
                    foreach (var adProperty in requiredProperties)
                        newSearch.PropertiesToLoad.Add(adProperty);
                }

                // Fetch all the users.
                var searchResults = newSearch.FindAll();

                // Collects one JObject per search hit, in the order FindAll yields them.
                var ja = new JArray();
                foreach (SearchResult sr in searchResults)
                {
                    // The keys are lowered before comparing, so the special cases below match
                    // whatever case the key arrives in.
                    var users = sr.Properties;
                    var jo = new JObject();
                    foreach (string key in users.PropertyNames)
                    {
                        // All values of proxyaddresses are joined into one string. For example,
                        // values a and b give "a|b", which UpdateUsers and CreateUsers split back
                        // on '|'.
                        if (key.ToLower() == "proxyaddresses" && users[key] != null)
                        {
                            var addresses = new List<string>();
                            foreach (var address in users[key])
                            {
                                // Null values are dropped, so they leave no empty segment. The
                                // cast expects text values and throws InvalidCastException on
                                // anything else.
                                if (address != null) addresses.Add((string)address);
                            }

                            jo[key] = string.Join("|", addresses);
                        }
                        else if (key.ToLower() == "extensionname" && users[key] != null)
                        {
                            // Handled the same way as proxyaddresses: non-null values are joined
                            // with '|'.
                            var distinguishedNames = new List<string>();
                            foreach (var distinguishedName in users[key])
                            {
                                if (distinguishedName != null) distinguishedNames.Add((string)distinguishedName);
                            }
                            jo[key] = string.Join("|", distinguishedNames);
                        }
                        else
                        {
                            // Every other attribute is written value by value to the same key. For
                            // a multi-valued attribute each value replaces the one before, and the
                            // key ends holding the last value.
                            foreach (var value in users[key])
                            {
                                // Binary values are read as GUIDs. new Guid(byte[]) accepts
                                // exactly 16 bytes, so objectguid becomes its text form. A byte
                                // array of any other length throws, and the key is set to JSON
                                // null.
                                if (value is byte[])
                                {
                                    try
                                    {
                                        jo[key] = new Guid((byte[])value).ToString();
                                        // Skips the ToString below, which for a byte array would
                                        // overwrite the GUID text with the type name.
                                        continue;
                                    }
                                    catch (Exception ex)
                                    {
                                        jo[key] = null;
                                        continue;
                                    }
                                }

                                // Strings pass through as they are. Numbers and DateTime values
                                // use their default ToString, which for DateTime follows the
                                // current culture.
                                jo[key] = value?.ToString();
                            }
                        }
                    }

                    // An object is added even when the entry returned no attributes, so the count
                    // of objects equals the count of hits.
                    ja.Add(jo);
                }
                // Releases the result set FindAll opened. This happens before the entry is closed.
                searchResults.Dispose();
                newSearch.Dispose();

                entry.Close();
                entry.Dispose();

                // Return users
                if (ja.Children().Any())
                    return ja;
            }
            // Reached only after an empty search, because a populated array returns inside the
            // using block. Callers therefore get an array, never null, unless an exception is
            // thrown.
            return new JArray();
        }

        /// <summary>
        /// Same as ExportUsersSelectedProperties but loads no attribute list, so each user object
        /// carries every attribute the search returns for it.
        /// </summary>
        public JArray ExportUsers(string ldapPath)
        {
            var serverName = _auth.Server;
            var userName = _auth.User;
            var password = _auth.Password;

            if (!serverName.StartsWith("LDAP://"))
                serverName = "LDAP://" + serverName;

            if (!string.IsNullOrEmpty(ldapPath))
            {
                if (ldapPath.StartsWith("/") == false)
                {
                    ldapPath = "/" + ldapPath;
                }
                serverName = serverName + ldapPath;
            }

            // Create new Active Directory entry.
            using (var entry = new DirectoryEntry(serverName, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
            {
                // Create new DirectorySearcher object on this entry.
                var newSearch = new DirectorySearcher(entry);
                
                // Set filter to enumerate only users.
                newSearch.Filter = "(&(objectClass=User)(objectCategory=Person))";
                // Paged search, for the same reason as in ExportUsersSelectedProperties.
                newSearch.PageSize = 10000;

                // Fetch all the users.
                var searchResults = newSearch.FindAll();

                var ja = new JArray();
                foreach (SearchResult sr in searchResults)
                {
                    var users = sr.Properties;
                    var jo = new JObject();
                    foreach (string key in users.PropertyNames)
                    {
                        // proxyaddresses values are joined with '|', the format the update methods
                        // split back.
                        if (key.ToLower() == "proxyaddresses" && users[key] != null)
                        {
                            var addresses = new List<string>();
                            foreach (var address in users[key])
                            {
                                if (address != null) addresses.Add((string)address);
                            }

                            jo[key] = string.Join("|", addresses);
                        }
                        else if (key.ToLower() == "extensionname" && users[key] != null)
                        {
                            // extensionname values are joined with '|' like proxyaddresses.
                            var distinguishedNames = new List<string>();
                            foreach (var distinguishedName in users[key])
                            {
                                if (distinguishedName != null) distinguishedNames.Add((string)distinguishedName);
                            }
                            jo[key] = string.Join("|", distinguishedNames);
                        }
                        else
                        {
                            // Single-value handling: a later value overwrites an earlier one, and
                            // 16-byte arrays become GUID text.
                            foreach (var value in users[key])
                            {
                                if (value is byte[])
                                {
                                    try
                                    {
                                        // Binary values of 16 bytes become GUID text, and any
                                        // other length becomes null through the catch.
                                        jo[key] = new Guid((byte[])value).ToString();
                                        continue;
                                    }
                                    catch (Exception ex)
                                    {
                                        jo[key] = null;
                                        continue;
                                    }
                                }

                                jo[key] = value?.ToString();
                            }
                        }
                    }

                    ja.Add(jo);
                }
                searchResults.Dispose();
                newSearch.Dispose();

                entry.Close();
                entry.Dispose();

                // Return users
                if (ja.Children().Any())
                    return ja;
            }
            // An empty search ends here with a fresh empty array.
            return new JArray();
        }

        /// <summary>
        /// Returns every organizational unit under the server root or ldapPath. Unlike the user
        /// exports it has no '|' joining, so each multi-valued attribute ends holding its last
        /// value.
        /// </summary>
        public JArray ExportOrgUnits(string ldapPath)
        {
            var serverName = _auth.Server;
            var userName = _auth.User;
            var password = _auth.Password;

            if (!serverName.StartsWith("LDAP://"))
                serverName = "LDAP://" + serverName;

            if (!string.IsNullOrEmpty(ldapPath))
            {
                if (ldapPath.StartsWith("/") == false)
                {
                    ldapPath = "/" + ldapPath;
                }
                serverName = serverName + ldapPath;
            }

            // Create new Active Directory entry.
            using (var entry = new DirectoryEntry(serverName, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
            {
                // Create new DirectorySearcher object on this entry.
                var newSearch = new DirectorySearcher(entry);

                // Set filter to enumerate only organizational units.
                newSearch.Filter = "(objectCategory=organizationalUnit)";
                // Paged search, so large directories return every organizational unit.
                newSearch.PageSize = 10000;

                // Fetch all the organizational units.
                var searchResults = newSearch.FindAll();

                var ja = new JArray();
                foreach (SearchResult sr in searchResults)
                {
                    var orgUnits = sr.Properties;
                    var jo = new JObject();
                    // Each attribute of the hit becomes one key of the unit's JObject.
                    foreach (string key in orgUnits.PropertyNames)
                    {
                        // Values overwrite one another under the same key, and only the last
                        // remains.
                        foreach (var value in orgUnits[key])
                        {
                            if (value is byte[])
                            {
                                try
                                {
                                    // 16-byte values become GUID text, as in the user exports.
                                    jo[key] = new Guid((byte[])value).ToString();
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    // A byte array that is not 16 bytes long leaves the key as
                                    // JSON null.
                                    jo[key] = null;
                                    continue;
                                }
                            }

                            jo[key] = value?.ToString();
                        }
                    }

                    ja.Add(jo);
                }
                searchResults.Dispose();
                newSearch.Dispose();
                entry.Close();
                entry.Dispose();

                // Return organizational units
                if (ja.Children().Any())
                    return ja;
            }
            return new JArray();
        }

        /// <summary>
        /// Like ExportUsersSelectedProperties, but keeps only users whose whenChanged (dateType
        /// "modified") or whenCreated (any other dateType) is at or after date.
        /// </summary>
        public JArray ExportUsersSelectedPropertiesByDate(string ldapPath, string date, string[] requiredProperties, string dateType = "modified")
        {
            var serverName = _auth.Server;
            var userName = _auth.User;
            var password = _auth.Password;

            if (!serverName.StartsWith("LDAP://"))
                serverName = "LDAP://" + serverName;

            if (!string.IsNullOrEmpty(ldapPath))
            {
                if (ldapPath.StartsWith("/") == false)
                {
                    ldapPath = "/" + ldapPath;
                }
                serverName = serverName + ldapPath;
            }

            // The spaces in the format only separate the specifiers and are then removed, leaving
            // 14 digits, a dot, the seconds without padding and a literal Z. A time with zero
            // seconds gives ...00.0Z. The parsed time is written as it is with no zone conversion.
            // A null or unparseable date throws before any directory access.
            var filterDate = DateTime.Parse(date).ToString("yyyy MM dd HH mm ss.s Z").Replace(" ", "");
            //20210422132859.0Z
            string dateTypeAttribute = dateType.ToLower() == "modified" ? "whenChanged" : "whenCreated";
            // Declared outside the using block so it can be returned after the entry is disposed.
            var userArray = new JArray();

            // Create new Active Directory entry.
            using (var entry = new DirectoryEntry(serverName, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
            {
                // Create new DirectorySearcher object on this entry.
                var directorySearcher = new DirectorySearcher(entry);

                // Set filter to enumerate only users.
                directorySearcher.Filter = "(&(&(objectClass=User)(objectCategory=Person))(" + dateTypeAttribute + ">=" + filterDate + "))";
                // Paged search, so every matching user comes back however many there are.
                directorySearcher.PageSize = 10000;

                // Specify LDAP attributes to be fetched.
                if (requiredProperties != null && requiredProperties.Length > 0)
                {
                    // Restricts the returned attributes to these names. With none given, all
                    // valued attributes are returned.
                    foreach (var adProperty in requiredProperties)
                        directorySearcher.PropertiesToLoad.Add(adProperty);
                }

                // Fetch all the users.
                var searchResults = directorySearcher.FindAll();

                // Each hit is flattened the same way as in ExportUsersSelectedProperties.
                foreach (SearchResult sr in searchResults)
                {
                    var users = sr.Properties;
                    var user = new JObject();
                    foreach (string key in users.PropertyNames)
                    {
                        if (key.ToLower() == "proxyaddresses" && users[key] != null
                            )
                        {
                            // proxyaddresses values are joined with '|'.
                            var addresses = new List<string>();
                            foreach (var address in users[key])
                            {
                                if (address != null) addresses.Add((string)address);
                            }

                            user[key] = string.Join("|", addresses);
                        }
                        else if (key.ToLower() == "extensionname" && users[key] != null)
                        {
                            // extensionname values are joined with '|'.
                            var distinguishedNames = new List<string>();
                            foreach (var distinguishedName in users[key])
                            {
                                if (distinguishedName != null) distinguishedNames.Add((string)distinguishedName);
                            }
                            user[key] = string.Join("|", distinguishedNames);
                        }
                        else
                        {
                            // Other attributes keep their last value, with 16-byte arrays turned
                            // into GUID text.
                            foreach (var value in users[key])
                            {
                                if (value is byte[])
                                {
                                    try
                                    {
                                        user[key] = new Guid((byte[])value).ToString();
                                        continue;
                                    }
                                    catch (Exception ex)
                                    {
                                        user[key] = null;
                                        continue;
                                    }
                                }
                                user[key] = value?.ToString();
                            }
                        }
                    }
                    // One object per matching user.
                    userArray.Add(user);
                }
                // Releases the result set before the searcher.
                searchResults.Dispose();
                // Dispose the DirectorySearcher object.
                directorySearcher.Dispose();
            }

            // Return users
            if (userArray.Children().Any())
                return userArray;

            // Reached when no user matched the date filter.
            return new JArray();
        }

        /// <summary>
        /// Date-filtered export of all attributes. It builds the same filter as
        /// ExportUsersSelectedPropertiesByDate but does not restrict the attribute list.
        /// </summary>
        public JArray ExportUsersByDate(string ldapPath, string date, string dateType = "modified")
        {

            var serverName = _auth.Server;
            var userName = _auth.User;
            var password = _auth.Password;

            if (!serverName.StartsWith("LDAP://"))
                serverName = "LDAP://" + serverName;

            if (!string.IsNullOrEmpty(ldapPath))
            {
                if (ldapPath.StartsWith("/") == false)
                {
                    ldapPath = "/" + ldapPath;
                }
                serverName = serverName + ldapPath;
            }

            // Uses the same conversion as ExportUsersSelectedPropertiesByDate: digits, a dot,
            // unpadded seconds and a literal Z, with no zone conversion.
            var filterDate = DateTime.Parse(date).ToString("yyyy MM dd HH mm ss.s Z").Replace(" ", "");
            //20210422132859.0Z
            string dateTypeAttribute = dateType.ToLower() == "modified" ? "whenChanged" : "whenCreated";
            var userArray = new JArray();

            // Create new Active Directory entry.
            using (var entry = new DirectoryEntry(serverName, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
            {
                // Create new DirectorySearcher object on this entry.
                var directorySearcher = new DirectorySearcher(entry);

                // Set filter to enumerate only users.
                directorySearcher.Filter = "(&(&(objectClass=User)(objectCategory=Person))(" + dateTypeAttribute + ">=" + filterDate + "))";
                // Paged search for large result sets.
                directorySearcher.PageSize = 10000;

                // Fetch all the users.
                var searchResults = directorySearcher.FindAll();

                foreach (SearchResult sr in searchResults)
                {
                    var users = sr.Properties;
                    var user = new JObject();
                    foreach (string key in users.PropertyNames)
                    {
                        if (key.ToLower() == "proxyaddresses" && users[key] != null
                            )
                        {
                            // Non-null proxyaddresses values are joined with '|'.
                            var addresses = new List<string>();
                            foreach (var address in users[key])
                            {
                                if (address != null) addresses.Add((string)address);
                            }

                            user[key] = string.Join("|", addresses);
                        }
                        else if (key.ToLower() == "extensionname" && users[key] != null)
                        {
                            // Non-null extensionname values are joined with '|'.
                            var distinguishedNames = new List<string>();
                            foreach (var distinguishedName in users[key])
                            {
                                if (distinguishedName != null) distinguishedNames.Add((string)distinguishedName);
                            }
                            user[key] = string.Join("|", distinguishedNames);
                        }
                        else
                        {
                            // Last value wins, and binary values of 16 bytes become GUID text.
                            foreach (var value in users[key])
                            {
                                if (value is byte[])
                                {
                                    try
                                    {
                                        user[key] = new Guid((byte[])value).ToString();
                                        continue;
                                    }
                                    catch (Exception ex)
                                    {
                                        user[key] = null;
                                        continue;
                                    }
                                }
                                user[key] = value?.ToString();
                            }
                        }
                    }
                    // Adds the flattened user to the result.
                    userArray.Add(user);
                }
                searchResults.Dispose();
                // Dispose the DirectorySearcher object.
                directorySearcher.Dispose();
            }

            // Return users
            if (userArray.Children().Any())
                return userArray;

            // An empty search gives a fresh empty array.
            return new JArray();
        }

        /// <summary>
        /// Applies each JSON object to the user whose objectGUID equals its objectguid key and
        /// returns the input array unchanged. The JSON keys are used directly as attribute names,
        /// with special handling for the reset_ keys, accountexpires, proxyaddresses and
        /// extensionname.
        /// </summary>
        public JArray UpdateUsers(JArray users)
        {
            foreach (JObject user in users.Children())
            {
                // A missing or null objectguid, or one matching no user, makes GetUserEntry return
                // null. That object is then skipped without error and still appears in the
                // returned array.
                using (var entry = GetUserEntry((string)user["objectguid"], UserMatchType.ObjectGuid))
                {
                    if (entry != null)
                    {
                        foreach (var item in user)
                        {
                            // JSON null leaves the attribute as it is, so a null cannot be used to
                            // clear an attribute here.
                            if (item.Value.Type != JTokenType.Null)//skip nulls
                            {
                                if (item.Value.Type == JTokenType.Array)//multi values
                                {
                                    // An array replaces all values of the attribute at once. The
                                    // protected-key list below is not checked on this branch.
                                    entry.Properties[item.Key].Value = item.Value.ToObject<object[]>();
                                }
                                else // single value
                                {
                                    // These keys are echoed back from an export. Their single
                                    // values are skipped so that the naming attributes change only
                                    // through the reset_ keys below.
                                    if (item.Key == "cn" ||
                                        item.Key == "name" ||
                                        item.Key == "userprincipalname" ||
                                        item.Key == "objectguid" ||
                                        item.Key == "samaccountname" ||
                                        item.Key == "cma_accountexpires") continue;

                                    // Renames the object in place under its current parent. For
                                    // example, reset_cn "New Name" gives CN=New Name.
                                    if (item.Key == "reset_cn")
                                    {
                                        entry.Rename("CN=" + (string)item.Value);
                                    }
                                    else if (item.Key == "reset_samaccountname")
                                    {
                                        // InvokeSet writes through the ADSI object rather than the
                                        // Properties cache.
                                        entry.InvokeSet("samAccountName", new object[] { (string)item.Value });
                                    }
                                    else if (item.Key == "reset_name")
                                    {
                                        entry.InvokeSet("name", new object[] { (string)item.Value });
                                    }
                                    else if (item.Key == "reset_userprincipalname")
                                    {
                                        entry.InvokeSet("userPrincipalName", new object[] { (string)item.Value });
                                    }
                                    else if (item.Key == "reset_pw")
                                    {
                                        // Runs at once against the existing object, before
                                        // CommitChanges below.
                                        entry.Invoke("SetPassword", new object[] { (string)item.Value });
                                    }
                                    else if (item.Key == "accountexpires")
                                    {
                                        var strDate = (string)item.Value;
                                        // "0" is written as the numeric 0, which the code marks as
                                        // never expiring.
                                        if (strDate == "0")//never expires
                                        {
                                            entry.Properties["accountExpires"].Value = 0;
                                        }
                                        else
                                        {
                                            // Only yyyy-MM-dd is accepted, and any other text
                                            // throws FormatException. The date is read as local
                                            // midnight, and ToFileTime converts it to UTC in
                                            // 100-nanosecond intervals since 1601, stored as its
                                            // decimal string.
                                            DateTime dt = DateTime.ParseExact(strDate, "yyyy-MM-dd", null);
                                            string ls_UTC_expires = Convert.ToString(dt.ToFileTime());
                                            entry.Properties["accountExpires"].Value = ls_UTC_expires;
                                        }
                                    }
                                    else if (item.Key == "proxyaddresses")
                                    {
                                        // Splits the exported form back into values. For example,
                                        // "a|b" becomes two values and "" becomes one empty value.
                                        object[] addresses = ((string)item.Value).Split('|');
                                        entry.Properties["proxyAddresses"].Value = addresses;
                                    }
                                    else if (item.Key == "extensionname")
                                    {
                                        // extensionname is split on '|' the same way as
                                        // proxyaddresses.
                                        object[] distinguishedNames = ((string)item.Value).Split('|');
                                        entry.Properties["extensionname"].Value = distinguishedNames;
                                    }
                                    else
                                    {
                                        // Any other key is written as a single text value under
                                        // the same attribute name.
                                        entry.Properties[item.Key].Value = (string)item.Value;
                                    }
                                }
                            }
                        }

                        // Writes all cached property changes for this user in one request. An
                        // exception here stops the loop, so users later in the array are not
                        // processed.
                        entry.CommitChanges();
                        entry.Close();
                        entry.Dispose();
                    }
                }
            }

            // This is the caller's array, not values read back from the directory.
            return users;
        }

        /// <summary>
        /// Replaces multi-valued attributes from '|'-joined strings, the format
        /// GetUserMultiValueField returns. Each object is matched to a user by its objectguid key,
        /// and objects matching no user are skipped.
        /// </summary>
        public JArray UpdateUserMultiValueField(JArray users)
        {
            foreach (JObject user in users.Children())
            {
                using (var entry = GetUserEntry((string)user["objectguid"], UserMatchType.ObjectGuid))
                {
                    if (entry != null)
                    {
                        foreach (var item in user)
                        {
                            if (item.Value.Type != JTokenType.Null)//skip nulls
                            {
                                // Naming keys, identity keys and date keys are never written here.
                                // Every other non-null key, whatever its name, is taken as a
                                // multi-valued attribute.
                                if (item.Key == "cn" ||
                                    item.Key == "name" ||
                                    item.Key == "userprincipalname" ||
                                    item.Key == "objectguid" ||
                                    item.Key == "samaccountname" ||
                                    item.Key == "cma_accountexpires" ||
                                     item.Key == "reset_cn" ||
                                     item.Key == "reset_samaccountname" ||
                                     item.Key == "reset_name" ||
                                     item.Key == "reset_userprincipalname" ||
                                     item.Key == "accountexpires"
                                    ) continue;
                                // The value is cast to string and split on '|'. For example,
                                // "a|b|c" gives three values and "a" gives one.
                                object[] allItems = ((string)item.Value).Split('|');
                                entry.Properties[item.Key].Value = allItems;
                            }
                        }

                        // Commits the replaced values for this user before the next object is
                        // handled.
                        entry.CommitChanges();
                        entry.Close();
                        entry.Dispose();
                    }
                }
            }

            // The input array is returned as it was received.
            return users;
        }

        /// <summary>
        /// Creates one user object per JSON object in the container given by ldapPath, optionally
        /// clearing the disable flag and setting a password. The result is always {"success": true}
        /// when no exception occurs.
        /// </summary>
        public JObject CreateUsers(JArray users, bool enableNewUsers, string ldapPath = "")
        {
            var serverName = _auth.Server;
            var userName = _auth.User;
            var password = _auth.Password;

            if (!serverName.StartsWith("LDAP://"))
                serverName = "LDAP://" + serverName;

            // ldapPath names the container the users are created in. When it is empty they go to
            // the server's default root.
            if (!string.IsNullOrEmpty(ldapPath))
            {
                if (ldapPath.StartsWith("/") == false)
                {
                    ldapPath = "/" + ldapPath;
                }
                serverName = serverName + ldapPath;
            }

            //create users
            foreach (JObject user in users.Children())
            {
                // The password is held back until the object exists in the directory.
                bool needsToSetPassword = false;
                string newPassword = "";
                // The cn value names the new object. A missing cn gives the name "CN=".
                var userCn = (string)user["cn"];
                // A fresh container entry is opened for each user.
                using (var entry = new DirectoryEntry(serverName, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
                {
                    // Adds the child to the cache only. Nothing reaches the directory until the
                    // first CommitChanges.
                    var userEntry = entry.Children.Add("CN=" + userCn, "User");
                    foreach (var item in user)
                    {
                        if (item.Value.Type != JTokenType.Null)//skip nulls
                        {
                            if (item.Value.Type == JTokenType.Array)//multi values
                            {
                                // Arrays set every value of the attribute.
                                userEntry.Properties[item.Key].Value = item.Value.ToObject<object[]>();
                            }
                            else // single value
                            {
                                // cma_accountexpires is never written.
                                if (item.Key == "cma_accountexpires") continue;

                                if (item.Key == "accountexpires")
                                {
                                    var strDate = (string)item.Value;
                                    // "0" is stored as 0. Any other value must be yyyy-MM-dd and
                                    // is stored as a UTC file time string, as in UpdateUsers.
                                    if (strDate == "0")//never expires
                                    {
                                        userEntry.Properties["accountExpires"].Value = 0;
                                    }
                                    else
                                    {
                                        DateTime dt = DateTime.ParseExact(strDate, "yyyy-MM-dd", null);
                                        string ls_UTC_expires = Convert.ToString(dt.ToFileTime());
                                        userEntry.Properties["accountExpires"].Value = ls_UTC_expires;
                                    }
                                }
                                else if (item.Key == "proxyaddresses")
                                {
                                    // Splits the '|'-joined export format into separate
                                    // proxyAddresses values.
                                    object[] addresses = ((string)item.Value).Split('|');
                                    userEntry.Properties["proxyAddresses"].Value = addresses;
                                }
                                else if (item.Key == "extensionname")
                                {
                                    // Splits extensionname on '|' the same way.
                                    object[] distinguishedNames = ((string)item.Value).Split('|');
                                    userEntry.Properties["extensionname"].Value = distinguishedNames;
                                }
                                else if (item.Key == "reset_pw")
                                {
                                    // Only recorded here. SetPassword runs after the first commit,
                                    // once the object exists.
                                    needsToSetPassword = true;
                                    newPassword = (string)item.Value;
                                }
                                else
                                {
                                    // All remaining keys, cn and samaccountname included, are
                                    // written as single text values.
                                    userEntry.Properties[item.Key].Value = (string)item.Value;
                                }
                            }
                        }
                    }

                    // set sam account name
                    if ((string)user["samaccountname"] == null)
                    {
                        // When samaccountname is missing or JSON null, the cn value is used
                        // instead.
                        userEntry.Properties["samaccountname"].Value = userCn;
                    }

                    // The first commit creates the object, after which the directory supplies
                    // userAccountControl for the read below.
                    userEntry.CommitChanges();

                    // Set enabled/disabled
                    if (enableNewUsers)
                    {
                        // Clears only the disable bit. For example, 514 & ~2 gives 512.
                        int val = (int)userEntry.Properties["userAccountControl"].Value;
                        userEntry.Properties["userAccountControl"][0] = val & ~ADS_UF_ACCOUNTDISABLE;
                        // A second commit is needed because the first one has already written the
                        // object.
                        userEntry.CommitChanges();
                    }

                    //set password
                    if (needsToSetPassword == true)
                    {
                        // The password is set last, after the account flags are committed.
                        userEntry.Invoke("SetPassword", newPassword);
                    }

                    userEntry.Close();
                    userEntry.Dispose();
                    entry.Close();
                    entry.Dispose();
                }
            }

            // Reached only when every user was created. An exception ends the loop with earlier
            // users already in the directory.
            return new JObject { ["success"] = true };
        }

        /// <summary>
        /// Sets the disable bit on the user with this objectGUID. The result's success is the
        /// string "true", or "false" when no user matched or guid is null.
        /// </summary>
        public JObject DisableUser(string guid)
        {
            var res = new JObject();
            using (var entry = GetUserEntry(guid, UserMatchType.ObjectGuid))
            {
                if (entry != null)
                {
                    //disable account
                    int val = (int)entry.Properties["userAccountControl"].Value;
                    // Sets bit 2 and keeps the others, so 512 becomes 514. A value that already
                    // has the bit set stays the same.
                    entry.Properties["userAccountControl"].Value = val | ADS_UF_ACCOUNTDISABLE;

                    entry.CommitChanges();
                    entry.Close();
                    entry.Dispose();

                    // Here success is a JSON string, not the boolean that CreateUsers and the
                    // group methods return.
                    res["success"] = "true";
                    return res;
                }

                // Reached when GetUserEntry returned null.
                res["success"] = "false";
                return res;
            }
        }

        /// <summary>
        /// Clears the disable bit on the user with this objectGUID. It reports success the same way
        /// as DisableUser.
        /// </summary>
        public JObject EnableUser(string guid)
        {
            var res = new JObject();
            using (var entry = GetUserEntry(guid, UserMatchType.ObjectGuid))
            {
                if (entry != null)
                {
                    //enable account
                    int val = (int)entry.Properties["userAccountControl"].Value;
                    // Clears bit 2 only, so 514 becomes 512 and 512 stays 512.
                    entry.Properties["userAccountControl"].Value = (val & ~ADS_UF_ACCOUNTDISABLE);

                    entry.CommitChanges();
                    entry.Close();
                    entry.Dispose();

                    res["success"] = "true";
                    return res;
                }

                res["success"] = "false";
                return res;
            }
        }

        /// <summary>
        /// Selects the attribute the lookup filter uses. GetUserEntry handles ObjectGuid,
        /// UserPrincipalName, Email and EmployeeId, and falls back to cn for every other value.
        /// GetUserEntryJson also handles SamAccountName and Freestyle.
        /// </summary>
        public enum UserMatchType
        {
            CN,
            ObjectGuid,
            UserPrincipalName,
            Email,
            EmployeeId,
            SamAccountName,
            Freestyle
        }

        /// <summary>
        /// Maps the exact lowercase matchUsersBy strings to a lookup and returns at most one user.
        /// An unknown string gives an empty array. A null parameter gives null from
        /// GetUserEntryJson. A null matchUsersBy throws at StartsWith.
        /// </summary>
        public JArray GetUser(string parameter, string matchUsersBy)
        {
            var jsonArray = new JArray();

            if (matchUsersBy == "cn")
            {
                jsonArray = GetUserEntryJson(parameter, UserMatchType.CN);
            }

            if (matchUsersBy == "guid")
            {
                jsonArray = GetUserEntryJson(parameter, UserMatchType.ObjectGuid);
            }

            if (matchUsersBy == "principalname")
            {
                jsonArray = GetUserEntryJson(parameter, UserMatchType.UserPrincipalName);
            }

            if (matchUsersBy == "mail")
            {
                jsonArray = GetUserEntryJson(parameter, UserMatchType.Email);
            }

            if (matchUsersBy == "employeeid")
            {
                jsonArray = GetUserEntryJson(parameter, UserMatchType.EmployeeId);
            }

            if (matchUsersBy == "samaccountname")
            {
                jsonArray = GetUserEntryJson(parameter, UserMatchType.SamAccountName);
            }

            // The rest of the name is used as the attribute. For example, "c_department" searches
            // on department. "cn" is not caught here because it lacks the underscore.
            if (matchUsersBy.StartsWith("c_"))
            {
                jsonArray = GetUserEntryJson(parameter, UserMatchType.Freestyle, matchUsersBy);
            }

            return jsonArray;
        }

        /// <summary>
        /// Returns one object holding the named attribute's values joined with '|', plus the
        /// objectguid passed in.
        /// </summary>
        public JArray GetUserMultiValueField(string objectid, string mvFieldName)
        {
            return GetUserEntryMultiValueFieldJson(objectid, mvFieldName);
        }

        /// <summary>
        /// Moves the user with this objectGUID under newOUPath. It reports "false" when no user
        /// matched.
        /// </summary>
        public JObject MoveUserOU(string guid, string newOUPath)
        {
            if (newOUPath != null && !newOUPath.StartsWith("LDAP://"))
                newOUPath = "LDAP://" + newOUPath;

            var res = new JObject();
            var usr = GetUserEntry(guid, UserMatchType.ObjectGuid);
            if (usr != null)
            {
                // The target is opened with the stored credentials but without explicit
                // AuthenticationTypes, so the library default applies rather than the SSL choice.
                var ouDirectoryEntry = new DirectoryEntry(newOUPath, _auth.User, _auth.Password);
                // Moves the object in the directory at once. No CommitChanges is involved.
                usr.MoveTo(ouDirectoryEntry);
                usr.Close();
                usr.Dispose();

                res["success"] = "true";
                return res;
            }

            res["success"] = "false";
            return res;
        }

        /// <summary>
        /// Finds the first user matching matchValue anywhere under the server root. It returns a
        /// new DirectoryEntry bound to that object, which the caller must close and dispose, or
        /// null when nothing matches.
        /// </summary>
        private DirectoryEntry GetUserEntry(string matchValue, UserMatchType matchType)
        {
            // Callers treat this null the same as not found.
            if (matchValue == null)
                return null;

            var serverName = _auth.Server;
            var userName = _auth.User;
            var password = _auth.Password;

            if (!serverName.StartsWith("LDAP://"))
                serverName = "LDAP://" + serverName;

            // Create new Active Directory entry.
            using (var root = new DirectoryEntry(serverName, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
            // Create new DirectorySearcher object on this entry.
            using (var directorySearcher = new DirectorySearcher())
            {
                // Searches from the server root. Unlike the exports, it takes no ldapPath.
                directorySearcher.SearchRoot = root;

                // Escaping keeps characters such as '*' or ')' in the value from changing the
                // filter.
                var escapedValue = EscapeLdapFilterValue(matchValue);

                // Default filter is match on CN
                directorySearcher.Filter = "(cn=" + escapedValue + ")";

                if (matchType == UserMatchType.ObjectGuid)
                {
                    // objectGUID is binary, so the value is matched as escaped byte pairs rather
                    // than as escaped text. A string that is not a GUID throws here.
                    directorySearcher.Filter = "(objectGUID=" + ConvertGuidToOctetString(matchValue) + ")";
                }
                if (matchType == UserMatchType.UserPrincipalName)
                {
                    directorySearcher.Filter = "(userPrincipalName=" + escapedValue + ")";
                }
                if (matchType == UserMatchType.Email)
                {
                    directorySearcher.Filter = "(mail=" + escapedValue + ")";
                }
                if (matchType == UserMatchType.EmployeeId)
                {
                    directorySearcher.Filter = "(employeeId=" + escapedValue + ")";
                }

                // Specify the search scope.
                directorySearcher.SearchScope = SearchScope.Subtree;

                // Fetch the search result.
                var searchResult = directorySearcher.FindOne();

                // If search succeeded, set user entry path.
                if (searchResult != null)
                {
                    // Bound to the hit's path with the same credentials and SSL choice. It stays
                    // open after the search root and searcher are disposed.
                    var entry = new DirectoryEntry(searchResult.Path, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure);
                    return entry;
                }
            }
            // Return null
            return null;
        }

        /// <summary>
        /// Like GetUserEntry, but returns the first hit flattened into a one-element JArray, an
        /// empty array when nothing matches, or null when matchValue is null. Freestyle searches on
        /// the attribute named by freeStyle.
        /// </summary>
        private JArray GetUserEntryJson(string matchValue, UserMatchType matchType, string freeStyle = "")
        {
            if (matchValue == null)
                return null;

            var serverName = _auth.Server;
            var userName = _auth.User;
            var password = _auth.Password;

            if (!serverName.StartsWith("LDAP://"))
                serverName = "LDAP://" + serverName;

            // Stays empty when the search finds nothing.
            var jsonArray = new JArray();

            // Create new Active Directory entry.
            using (var entry = new DirectoryEntry(serverName, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
            {
                // Create new DirectorySearcher object on this entry.
                var directorySearcher = new DirectorySearcher();
                {
                    // Searches the whole directory from the server root.
                    directorySearcher.SearchRoot = entry;

                    // Escaped once and reused by each text filter below.
                    var escapedValue = EscapeLdapFilterValue(matchValue);

                    // Default filter is match on CN
                    directorySearcher.Filter = "(cn=" + escapedValue + ")";

                    if (matchType == UserMatchType.ObjectGuid)
                    {
                        // The GUID text becomes escaped bytes. Invalid GUID text throws
                        // FormatException.
                        directorySearcher.Filter = "(objectGUID=" + ConvertGuidToOctetString(matchValue) + ")";
                    }
                    if (matchType == UserMatchType.UserPrincipalName)
                    {
                        directorySearcher.Filter = "(userPrincipalName=" + escapedValue + ")";
                    }
                    if (matchType == UserMatchType.Email)
                    {
                        directorySearcher.Filter = "(mail=" + escapedValue + ")";
                    }
                    if (matchType == UserMatchType.EmployeeId)
                    {
                        directorySearcher.Filter = "(employeeId=" + escapedValue + ")";
                    }
                    if (matchType == UserMatchType.SamAccountName)
                    {
                        directorySearcher.Filter = "(sAMAccountName=" + escapedValue + ")";
                    }
                    if (matchType == UserMatchType.Freestyle)
                    {
                        // Replace removes every "c_", not only the prefix. For example,
                        // "c_employeeNumber" gives employeeNumber and "c_a_c_b" gives a_b.
                        var attributeName = freeStyle.Replace("c_", "");
                        // Only the attribute name is checked, since it goes into the filter
                        // unescaped. The value is already escaped.
                        if (!IsValidLdapAttributeName(attributeName))
                            throw new ArgumentException("Invalid attribute name: " + attributeName, nameof(freeStyle));
                        directorySearcher.Filter = "(" + attributeName + "=" + escapedValue + ")";
                    }

                    // Specify the search scope.
                    directorySearcher.SearchScope = SearchScope.Subtree;

                    // Fetch the search result.
                    var searchResult = directorySearcher.FindOne();

                    // If search failed, return the empty array.
                    if (searchResult == null)
                        return jsonArray;

                    if (searchResult.Properties == null)
                        return jsonArray;

                    var users = searchResult.Properties;
                    var jo = new JObject();
                    foreach (string key in users.PropertyNames)
                    {
                        // The special cases sit inside the value loop, so the join is rebuilt once
                        // per value with the same result.
                        foreach (var value in users[key])
                        {
                            if (key.ToLower() == "proxyaddresses" && users[key] != null)
                            {
                                var addresses = new List<string>();
                                foreach (var address in users[key])
                                {
                                    if (address != null) addresses.Add((string)address);
                                }
                                // The same '|' format as the export methods.
                                jo[key] = string.Join("|", addresses);
                            }
                            else if (key.ToLower() == "extensionname" && users[key] != null)
                            {
                                var distinguishedNames = new List<string>();
                                foreach (var distinguishedName in users[key])
                                {
                                    if (distinguishedName != null) distinguishedNames.Add((string)distinguishedName);
                                }
                                // extensionname values are joined with '|'.
                                jo[key] = string.Join("|", distinguishedNames);
                            }
                            else
                            {
                                if (value is byte[])
                                {
                                    try
                                    {
                                        // A 16-byte value becomes GUID text.
                                        jo[key] = new Guid((byte[])value).ToString();
                                        continue;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Other binary lengths become null.
                                        jo[key] = null;
                                        continue;
                                    }
                                }
                                // Last value wins for other multi-valued attributes.
                                jo[key] = value?.ToString();
                            }
                        }
                    }
                    // Only the first hit is returned, because FindOne stops there.
                    jsonArray.Add(jo);

                    directorySearcher.Dispose();
                    entry.Close();
                    entry.Dispose();
                }
            }
            // One object on a match, an empty array when there is none.
            return jsonArray;
        }

        /// <summary>
        /// Looks up the user by GUID and copies only the attribute named mvFieldName, its values
        /// joined with '|'. An empty array means no match, and a missing attribute gives an object
        /// with objectguid alone.
        /// </summary>
        private JArray GetUserEntryMultiValueFieldJson(string guid, string mvFieldName = "")
        {
            var serverName = _auth.Server;
            var userName = _auth.User;
            var password = _auth.Password;

            if (!serverName.StartsWith("LDAP://"))
                serverName = "LDAP://" + serverName;

            var jsonArray = new JArray();

            // Create new Active Directory entry.
            using (var entry = new DirectoryEntry(serverName, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
            {
                // Create new DirectorySearcher object on this entry.
                var directorySearcher = new DirectorySearcher();
                {
                    // Searches the whole directory from the server root.
                    directorySearcher.SearchRoot = entry;

                    // Default filter
                    directorySearcher.Filter = "(objectGUID=" + ConvertGuidToOctetString(guid) + ")";

                    // Specify the search scope.
                    directorySearcher.SearchScope = SearchScope.Subtree;

                    // Fetch the search result.
                    var searchResult = directorySearcher.FindOne();

                    // If search failed, return the empty array.
                    if (searchResult == null)
                        return jsonArray;

                    if (searchResult.Properties == null)
                        return jsonArray;

                    var users = searchResult.Properties;
                    var jo = new JObject();
                    foreach (string key in users.PropertyNames)
                    {
                        foreach (var value in users[key])
                        {
                            // The comparison ignores case on both sides, so "ProxyAddresses"
                            // matches the proxyaddresses key.
                            if (key.ToLower() == mvFieldName.ToLower() && users[key] != null)
                            {
                                var values = new List<string>();
                                foreach (var fieldValue in users[key])
                                {
                                    // Null values are dropped, and non-string values throw at the
                                    // cast.
                                    if (fieldValue != null) values.Add((string)fieldValue);
                                }
                                jo[key] = string.Join("|", values);
                            }
                        }
                    }
                    // Echoes the caller's GUID text so the object can be passed straight to
                    // UpdateUserMultiValueField, which finds the user by this key.
                    jo["objectguid"] = guid;
                    jsonArray.Add(jo);

                    directorySearcher.Dispose();
                    entry.Close();
                    entry.Dispose();
                }
            }
            return jsonArray;
        }

        /// <summary>
        /// Adds userAdspath as a member of the group at groupAdsPath. It returns success false when
        /// the directory reports the member already exists and rethrows every other error.
        /// </summary>
        public JObject AddGroupMember(string groupAdsPath, string userAdspath)
        {
            var userName = _auth.User;
            var password = _auth.Password;
            // Stays true unless the duplicate-member error is caught.
            bool success = true;

            using (var gpEntry = new DirectoryEntry(groupAdsPath, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
            {
                try
                {
                    // Calls the group's ADSI Add method with the member's ADsPath.
                    gpEntry.Invoke("Add", new object[] { userAdspath });
                    gpEntry.CommitChanges();
                    gpEntry.Close();
                }
                catch (Exception ex)
                {
                    // Closed before deciding, so both outcomes release the entry.
                    gpEntry.Close();
                    // ToString includes inner exception text, so the directory's message is found
                    // even when Invoke wraps it in another exception.
                    if (ex.ToString().Contains("object already exists"))
                    {
                        success = false;
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return new JObject { ["success"] = success };
        }

        /// <summary>
        /// Removes userAdspath from the group at groupAdsPath. Any error propagates, so success
        /// true means the removal committed.
        /// </summary>
        public JObject RemoveGroupMember(string groupAdsPath, string userAdspath)
        {
            var userName = _auth.User;
            var password = _auth.Password;

            using (var gpEntry = new DirectoryEntry(groupAdsPath, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
            {
                // Calls the group's ADSI remove method with the member's ADsPath.
                gpEntry.Invoke("remove", new object[] { userAdspath });
                gpEntry.CommitChanges();
                gpEntry.Close();
            }

            return new JObject { ["success"] = true };
        }

        /// <summary>
        /// Returns every group under the server root or ldapPath as one JObject each. Multi-valued
        /// attributes keep only their last value, since no '|' joining is done here.
        /// </summary>
        public JArray ExportGroups(string ldapPath)
        {
            var serverName = _auth.Server;
            var userName = _auth.User;
            var password = _auth.Password;

            if (!serverName.StartsWith("LDAP://"))
                serverName = "LDAP://" + serverName;

            if (!string.IsNullOrEmpty(ldapPath))
            {
                if (ldapPath.StartsWith("/") == false)
                {
                    ldapPath = "/" + ldapPath;
                }
                serverName = serverName + ldapPath;
            }

            // Create new Active Directory entry.
            using (var entry = new DirectoryEntry(serverName, userName, password, _auth.SSL == true ? AuthenticationTypes.Secure | AuthenticationTypes.SecureSocketsLayer : AuthenticationTypes.Secure))
            {
                // Create new DirectorySearcher object on this entry.
                var newSearch = new DirectorySearcher(entry);

                // Set filter to enumerate only groups.
                newSearch.Filter = "(&(objectClass=Group))";
                // Paged search, so every group comes back.
                newSearch.PageSize = 10000;

                // Fetch all the groups.
                var searchResults = newSearch.FindAll();

                var ja = new JArray();
                foreach (SearchResult sr in searchResults)
                {
                    var groups = sr.Properties;
                    var jo = new JObject();
                    foreach (string key in groups.PropertyNames)
                    {
                        // Later values overwrite earlier ones under the same key.
                        foreach (var value in groups[key])
                        {
                            if (value is byte[])
                            {
                                try
                                {
                                    // 16-byte values become GUID text.
                                    jo[key] = new Guid((byte[])value).ToString();
                                    continue;
                                }
                                catch (Exception ex)
                                {
                                    // Byte arrays of other lengths become null.
                                    jo[key] = null;
                                    continue;
                                }
                            }

                            // Text and other values use ToString.
                            jo[key] = value?.ToString();
                        }
                    }

                    ja.Add(jo);
                }
                searchResults.Dispose();
                newSearch.Dispose();

                entry.Close();
                entry.Dispose();

                // Return groups
                if (ja.Children().Any())
                    return ja;
            }
            // An empty search gives a fresh empty array.
            return new JArray();
        }

        /// <summary>
        /// Turns GUID text into the \xx form an LDAP filter uses to match objectGUID.
        /// </summary>
        public string ConvertGuidToOctetString(string objectGuid)
        {
            // Invalid text throws FormatException, and null throws ArgumentNullException.
            var guid = new Guid(objectGuid);
            // ToByteArray reverses the first three groups. For example, a GUID starting
            // 00112233-4455-6677 yields bytes 33 22 11 00 55 44 77 66 first, and this is the order
            // objectGUID holds.
            var byteGuid = guid.ToByteArray();
            string queryGuid = "";
            foreach (var byteValue in byteGuid)
            {
                // Writes each byte as two lowercase hex digits after a backslash, so the 16 bytes
                // give 48 characters beginning \33\22\11\00 in the example above.
                queryGuid += @"\" + byteValue.ToString("x2");
            }

            return queryGuid;
        }

        // Checks that an attribute description consists only of name, OID and option characters.
        private static bool IsValidLdapAttributeName(string name)
        {
            // A null or empty name is rejected, which also covers a freeStyle of just "c_".
            if (string.IsNullOrEmpty(name))
                return false;

            foreach (var ch in name)
            {
                bool allowed = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')
                    || ch == '-' || ch == '_' || ch == '.' || ch == ';';
                if (!allowed)
                    return false;
            }

            return true;
        }

        // Escapes the characters that have a special meaning in an LDAP search filter.
        private static string EscapeLdapFilterValue(string value)
        {
            // A null value passes through as null.
            if (value == null)
                return null;

            var escaped = new StringBuilder();
            foreach (var ch in value)
            {
                // For example, "a*(b)" becomes "a\2a\28b\29". The backslash is escaped too, so a
                // value cannot inject escapes of its own.
                switch (ch)
                {
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(ch); break;
                }
            }

            return escaped.ToString();
        }
    }
}
