/*
 * Turns a comma-separated access-rights string into combined PermCount flags.
 */
using System;

namespace SharePointPerm
{
    public class MailboxPermission
    {

        #region const
        /// <summary>
        /// Exact token texts compared by the constructor's switch.
        /// </summary>
        const string FullAccess = "FullAccess";
        const string ReadPermission = "ReadPermission";
        const string ChangeOwner = "ChangeOwner";
        const string DeleteItem = "DeleteItem";
        const string ChangePermission = "ChangePermission";
        const string SendAs = "SendAs";
        const string SendBehalf = "SendBehalf";
        #endregion



        #region properties

        public PermCount PermissionResult { get; set; }
        #endregion
        /// <summary>
        /// Tokens are trimmed, then matched exactly and case-sensitively, and unknown tokens are
        /// ignored. E.g. "FullAccess, SendAs" sets FullAccess|SendAs. With no matches, the result
        /// stays at PermCount's default value.
        /// </summary>
        public MailboxPermission(string AccessRights)
        {

            var arrAccessRights = AccessRights.Split(',');
            foreach (string p_AccessRight in arrAccessRights)
            {
                string ar = p_AccessRight.Trim();
                switch(ar)
                {
                    case FullAccess:
                        PermissionResult |= PermCount.FullAccess; break;
                    case ReadPermission:
                        PermissionResult |= PermCount.ReadPermission; break;
                    case ChangeOwner:
                        PermissionResult |= PermCount.changeOwner; break;
                    case DeleteItem:
                        PermissionResult |= PermCount.DeleteItem; break;
                    case ChangePermission:
                        PermissionResult |= PermCount.ChangePermission; break;
                    case SendAs:
                        PermissionResult |= PermCount.SendAs; break;
                    case SendBehalf:
                        PermissionResult |= PermCount.sendbehalf; break;

                }

            }

        }
    }
}
