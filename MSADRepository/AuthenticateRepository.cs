using System;
using System.DirectoryServices;

namespace MSAD.Repository
{
    [Serializable]
    public class AuthenticateRepository
    {
        public string Server { get; set; } 

        public string User { get; set; }

        public string Password { get; set; }

        public bool SSL { get; set; }

        public AuthenticateRepository(string server, string user, string password)
        {
            this.Server = server;
            this.User = user;
            this.Password = password;
            // A ":secure" suffix turns on SSL and is removed, so "dc1:secure" becomes Server "dc1"
            // with SSL true.
            if (this.Server.EndsWith(":secure"))
            {
                this.SSL = true;
                this.Server = this.Server.Replace(":secure", string.Empty);
            }
        }

        public bool Authenticate()
        {
            // Directory servers can treat an empty password as an anonymous bind and succeed, so
            // an empty password is refused before any connection is made.
            if (string.IsNullOrEmpty(this.Password))
            {
                return false;
            }
            try
            {
                // This check keeps repeated calls from adding the prefix twice, because Server
                // itself is changed.
                if (!this.Server.StartsWith("LDAP://"))
                {
                    this.Server = "LDAP://" + this.Server;
                }
                using (DirectoryEntry root = new DirectoryEntry(this.Server, this.User, this.Password, this.SSL ? AuthenticationTypes.SecureSocketsLayer | AuthenticationTypes.Secure : AuthenticationTypes.Secure))
                using (DirectorySearcher searcher = new DirectorySearcher(root))
                {
                    searcher.SearchScope = SearchScope.OneLevel;
                    // The DirectoryEntry does not bind until it is used. This search forces the
                    // bind, and a rejected login throws and ends up as false.
                    searcher.FindOne();
                    root.Close();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
