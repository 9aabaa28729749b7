// Stand-in for System.DirectoryServices.AccountManagement, which Mono lacks: UserPrincipal.Current
// is the account this process runs as, its DisplayName the full name in the account's passwd entry
// (the GECOS field's first part).
using Mono.Unix;

namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal
    {
        private UserPrincipal(string displayName)
        {
            DisplayName = displayName;
        }

        public static UserPrincipal Current
        {
            get
            {
                var full_name = UnixUserInfo.GetRealUser().RealName?.Split(',')[0];
                return new UserPrincipal(string.IsNullOrEmpty(full_name) ? null : full_name);
            }
        }

        public string DisplayName { get; }
    }
}
