/*
 * Calls ApiMessageService.Send in process with JSON messages naming a request, server credentials
 * and parameters, and checks each answer. Writes are checked by reading the user back with
 * getuser. Array answers are parsed as JSON arrays. Single-result requests answer an object
 * holding Result or Error. The two user GUIDs come from environment variables and are null when
 * those aren't set.
 */
using System;
using System.Linq;
using MSAD;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Requests as the relay delivers them, carried out against the Samba AD DC that tests/run.sh
    /// provisions (TEST.LOCAL) and seeds: OU Staff, group Team, alice (in Staff and Team, department
    /// Sales) and bob, whose objectGUIDs it reads from the directory into AD_ALICE_GUID and AD_BOB_GUID.
    /// </summary>
    public class DirectoryTests
    {
        private const string Domain = "DC=test,DC=local";
        /// <summary>
        /// Requests given Root carry the host and DN together in the server; the export requests
        /// give only "localhost" and pass the DN as the ldap parameter.
        /// </summary>
        private const string Root = "localhost/" + Domain;
        private static readonly string Alice = Environment.GetEnvironmentVariable("AD_ALICE_GUID");
        private static readonly string Bob = Environment.GetEnvironmentVariable("AD_BOB_GUID");

        /// <summary>
        /// Mono's LDAP client now and then throws in its own disconnect, racing its reader thread,
        /// after the request's work is done; such a request is sent again. That is why the writes
        /// below are checked in the directory rather than by their answers.
        /// </summary>
        private static string Send(string requestName, string server, JObject parameters, string password = "Passw0rd!x")
        {
            string answer;
            // The loop sends at most five times: attempts is raised before it is compared, so
            // after the fifth send it reaches 5 and whatever came back is returned.
            var attempts = 0;
            do
            {
                // Every attempt builds a new ApiMessageService, so no state is carried between
                // tries on the test side.
                answer = new ApiMessageService().Send(new JObject
                {
                    ["ShortName"] = "msad",
                    ["RequestName"] = requestName,
                    ["Credentials"] = new JObject { ["server"] = server, ["username"] = "Administrator@TEST.LOCAL", ["password"] = password },
                    ["Parameters"] = parameters
                }.ToString());
            } while (answer.Contains("Novell.Directory.Ldap.Connection.shutdown") && ++attempts < 5);
            return answer;
        }

        private static JArray SendArray(string requestName, string server, JObject parameters)
        {
            var answer = Send(requestName, server, parameters);
            // Checking for "[" first makes an error object fail with its text shown, instead of a
            // parse exception.
            Assert.StartsWith("[", answer);
            return JArray.Parse(answer);
        }

        private static JObject GetUser(string parameter, string matchUsersBy)
        {
            // Single fails the test unless exactly one user matches.
            return (JObject)SendArray("getuser", Root, new JObject { ["parameter"] = parameter, ["matchUsersBy"] = matchUsersBy }).Single();
        }

        /// <summary>
        /// A failed disconnect (see Send) also makes Authenticate answer false, so it gets three tries.
        /// </summary>
        private static bool Authenticates(string server)
        {
            // Any stops at the first true, so at most three authenticate requests are made, each
            // with Send's own retries.
            return Enumerable.Range(0, 3).Any(_ => (bool)JObject.Parse(Send("authenticate", server, new JObject()))["Result"]);
        }

        [Fact]
        public void Authenticate()
        {
            Assert.True(Authenticates(Root));
            // Wrong and empty passwords must both give false; a single try each is enough, since a
            // false is the expected answer.
            Assert.False((bool)JObject.Parse(Send("authenticate", Root, new JObject(), "wrong"))["Result"]);
            Assert.False((bool)JObject.Parse(Send("authenticate", Root, new JObject(), ""))["Result"]);
            // ":secure" asks for SSL and is cut off the server, so the path stays valid.
            Assert.True(Authenticates(Root + ":secure"));
            // The raw_auth answer is taken as plain text; one of three answers containing "True"
            // passes.
            Assert.Contains("True", Enumerable.Range(0, 3).Select(_ => Send("raw_auth", Root, new JObject())));
        }

        [Fact]
        public void ExportUsers()
        {
            var users = SendArray("export", "localhost", new JObject { ["ldap"] = Domain });
            var mails = users.Select(u => (string)u["mail"]).ToList();
            Assert.Contains("alice@test.local", mails);
            Assert.Contains("bob@test.local", mails);
        }

        [Fact]
        public void ExportSelectedPropertiesGivesOnlyThoseNamed()
        {
            var users = SendArray("exportselectedproperties", "localhost", new JObject
            {
                ["ldap"] = "OU=Staff," + Domain,
                ["data"] = new JObject { ["properties"] = new JArray("mail", "department") }
            });
            Assert.Equal("Sales", (string)users.Single(u => (string)u["mail"] == "alice@test.local")["department"]);
            // The set of all property names across all users, less the two asked for, may hold
            // only adspath, which comes back even though it wasn't requested.
            Assert.Empty(users.Children<JObject>().SelectMany(u => u.Properties()).Select(p => p.Name).Except(new[] { "mail", "department", "adspath" }));
        }

        [Fact]
        public void ExportByDateFiltersOnTheDate()
        {
            var since2000 = SendArray("exportbydate", "localhost", new JObject { ["ldap"] = Domain, ["date"] = "2000-01-01", ["dateType"] = "created" });
            Assert.Contains("alice@test.local", since2000.Select(u => (string)u["mail"]));
            // No user was created after 2100, so the answer must be an empty array; dateType is
            // left out here.
            Assert.Empty(SendArray("exportbydate", "localhost", new JObject { ["ldap"] = Domain, ["date"] = "2100-01-01" }));
        }

        [Fact]
        public void ExportSelectedPropertiesByDate()
        {
            var users = SendArray("exportselectedpropertiesbydate", "localhost", new JObject
            {
                ["ldap"] = "OU=Staff," + Domain,
                ["date"] = "2000-01-01",
                ["dateType"] = "modified",
                ["data"] = new JObject { ["properties"] = new JArray("mail") }
            });
            Assert.Contains("alice@test.local", users.Select(u => (string)u["mail"]));
            // Same rule for a modified date: only mail and adspath may appear.
            Assert.Empty(users.Children<JObject>().SelectMany(u => u.Properties()).Select(p => p.Name).Except(new[] { "mail", "adspath" }));
        }

        [Fact]
        public void ExportOrgUnitsAndGroups()
        {
            // Org units are read by their ou property and groups by cn.
            Assert.Contains("Staff", SendArray("exportorgunits", "localhost", new JObject { ["ldap"] = Domain }).Select(o => (string)o["ou"]));
            Assert.Contains("Team", SendArray("exportgroups", "localhost", new JObject { ["ldap"] = Domain }).Select(g => (string)g["cn"]));
        }

        [Fact]
        public void GetUserByEachSelector()
        {
            Assert.Equal("alice@test.local", (string)GetUser("alice", "cn")["mail"]);
            Assert.Equal("alice", (string)GetUser(Alice, "guid")["cn"]);
            // A "c_" selector names an attribute to match, here department; Single in GetUser
            // needs alice to be the only user in Sales.
            Assert.Equal("alice", (string)GetUser("Sales", "c_department")["cn"]);
            Assert.Equal("alice", (string)GetUser(Alice, "c_objectGUID")["cn"]);
            // An unknown selector answers an empty array; spaces are removed so the array's
            // formatting doesn't matter.
            Assert.Equal("[]", Send("getuser", Root, new JObject { ["parameter"] = "alice", ["matchUsersBy"] = "nosuchselector" }).Replace(" ", ""));
        }

        [Fact]
        public void GetUserMultiValueField()
        {
            // The attribute is asked for as memberOf but read back as memberof, and the GUID as
            // objectguid.
            var field = (JObject)SendArray("getusermvfield", Root, new JObject { ["objectid"] = Alice, ["mvFieldName"] = "memberOf" }).Single();
            // Team lies under CN=Users, not under OU=Staff where alice is.
            Assert.Equal("CN=Team,CN=Users," + Domain, (string)field["memberof"]);
            Assert.Equal(Alice, (string)field["objectguid"]);
        }

        [Fact]
        public void CreateUser()
        {
            // The answer isn't checked (see Send); carol is read back by samaccountname, expected
            // to equal her cn, with her DN under the ldap container.
            Send("createuser", "localhost", new JObject
            {
                ["ldap"] = "OU=Staff," + Domain,
                ["enableNewUsers"] = false,
                ["data"] = new JArray(new JObject { ["cn"] = "carol", ["objectClass"] = "user", ["mail"] = "carol@test.local" })
            });
            var carol = GetUser("carol", "samaccountname");
            Assert.Equal("carol@test.local", (string)carol["mail"]);
            Assert.Equal("CN=carol,OU=Staff," + Domain, (string)carol["distinguishedname"]);
        }

        [Fact]
        public void UpdateUserAttributeAndName()
        {
            Send("updateuser", Root, new JObject { ["data"] = new JArray(new JObject { ["objectguid"] = Bob, ["description"] = "Updated" }) });
            Assert.Equal("Updated", (string)GetUser(Bob, "guid")["description"]);

            // Lookup is by GUID because renaming changes the cn and DN but not objectGUID.
            Send("updateuser", Root, new JObject { ["data"] = new JArray(new JObject { ["objectguid"] = Bob, ["reset_cn"] = "robert" }) });
            Assert.Equal("robert", (string)GetUser(Bob, "guid")["cn"]);
        }

        [Fact]
        public void MoveUserOU()
        {
            // ouPath carries the host before the DN, in the same form as Root.
            Send("moveuserou", Root, new JObject { ["objectGuid"] = Bob, ["ouPath"] = "localhost/OU=Staff," + Domain });
            // Only the end is checked because the leading CN is whatever name bob has then, e.g.
            // robert if the rename test ran first.
            Assert.EndsWith(",OU=Staff," + Domain, (string)GetUser(Bob, "guid")["distinguishedname"]);
        }

        [Fact]
        public void ConcurrentRequestsOnANewSessionAllAnswer()
        {
            // Each round's server differs only in the case of its DN, so it starts a new session.
            for (var round = 1; round < 4; round++)
            {
                // Bit i of round upper-cases letter i of "test": round 1 gives "Test", round 2
                // "tEst", round 3 "TEst".
                var server = "localhost/DC=" + new string("test".Select((c, i) => (round >> i & 1) == 1 ? char.ToUpper(c) : c).ToArray()) + ",DC=local";
                // Three getuser requests run in parallel, so they meet while that server's session
                // is still new.
                var answers = Enumerable.Range(0, 3).AsParallel().WithDegreeOfParallelism(3)
                    .Select(_ => Send("getuser", server, new JObject { ["parameter"] = "alice", ["matchUsersBy"] = "cn" })).ToList();
                Assert.All(answers, answer => Assert.StartsWith("[", answer));
            }
        }

        [Fact]
        public void FailingRequestAnswersError()
        {
            // A value that isn't a GUID under the guid selector answers an object whose Error text
            // names the exception type.
            var answer = JObject.Parse(Send("getuser", Root, new JObject { ["parameter"] = "not-a-guid", ["matchUsersBy"] = "guid" }));
            Assert.Contains("FormatException", (string)answer["Error"]);
        }
    }
}
