/*
 * Maps a portal user between its database row, the view model and the add and edit forms, and
 * hashes passwords. Permissions are stored in the row as one integer of eACL flags.
 * TypeHandler_Permissions turns that integer into a PermissionList of flag names on read and back
 * into the integer on write. The acl property shows the same list to code as flags, and
 * UserEditModel reuses the UserAddModel mapping and adds the key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using Dapper;
using Dapper.Contrib.Extensions;

namespace WebPortal.Types
{
    public class UserEntity
    {
        public string user_code { get; set; }
        public string user_fname { get; set; }
        public string user_lname { get; set; }
    }

    [Table("user")]
    public class WebPortalUser : UserEntity
    {
        /// <summary>
        /// Each flag is its own bit so flags combine, e.g. AddData | UpdateData is 3.
        /// </summary>
        [Flags]
        public enum eACL
        {
            None = 0,
            AddData = 1,
            UpdateData = 2
        }

        /// <summary>The names of the access rights an ACL grants.</summary>
        public class PermissionList : List<string>
        {
            /// <summary>
            /// Keeps each named flag set in acl, in ascending value order, skipping None because
            /// HasFlag(None) is true for every value; 3 gives AddData, UpdateData, 0 gives an empty
            /// list, and a bit with no name, such as 4, is dropped.
            /// </summary>
            public static PermissionList FromAcl(eACL acl)
            {
                var list = new PermissionList();
                list.AddRange(Enum.GetValues(typeof(eACL)).Cast<eACL>().Where(f => f != eACL.None && acl.HasFlag(f)).Select(f => f.ToString()));
                return list;
            }

            /// <summary>
            /// ORs each parsed name onto None, so an empty list gives None and a repeated name
            /// changes nothing; a name eACL does not define makes Enum.Parse throw.
            /// </summary>
            internal eACL ToAcl() => this.Aggregate(eACL.None, (acl, name) => acl | (eACL)Enum.Parse(typeof(eACL), name));
        }

        [Key] public int user_id { get; set; }
        public bool enabled { get; set; }
        public string full_name { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string action_name { get; set; }
        /// <summary>
        /// Starts empty so a new user's acl reads None; if set to null, the acl getter throws.
        /// </summary>
        public PermissionList permissions { get; set; } = new PermissionList();
        /// <summary>The permissions column as its ACL flags.</summary>
        [Write(false)] public eACL acl { get => permissions.ToAcl(); set => permissions = PermissionList.FromAcl(value); }

        public UserViewModel ToViewModel()
        {
            // Passes the same list object, so changes made through the view model reach this
            // entity.
            return new UserViewModel { id = user_id, code = user_code, firstName = user_fname, lastName = user_lname, Permissions = permissions };
        }
    }

    /// <summary>Stores a PermissionList as its ACL flags.</summary>
    public class TypeHandler_Permissions : SqlMapper.TypeHandler<WebPortalUser.PermissionList>
    {
        public override WebPortalUser.PermissionList Parse(object value)
        {
            // The stored integer, e.g. 2, becomes the list UpdateData.
            return WebPortalUser.PermissionList.FromAcl((WebPortalUser.eACL)Convert.ToInt32(value));
        }

        public override void SetValue(IDbDataParameter parameter, WebPortalUser.PermissionList value)
        {
            // Written as an int column, e.g. AddData and UpdateData as 3.
            parameter.DbType = DbType.Int32;
            parameter.Value = (int)value.ToAcl();
        }
    }

    public class UserViewModel
    {
        public int id { get; set; }
        public string code { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public WebPortalUser.PermissionList Permissions { get; set; }
    }

    public class UserAddModel
    {
        public bool enabled { get; set; }
        public string code { get; set; }
        public string lastName { get; set; }
        public string firstName { get; set; }
        public string username { get; set; }
        public string password { get; set; }
        public string homePage { get; set; }
        public WebPortalUser.eACL acl { get; set; }

        /// <summary>
        /// Leaves user_id at 0 and copies password unchanged; full_name joins the names with one
        /// space, so a missing name leaves a leading or trailing space.
        /// </summary>
        public virtual WebPortalUser ToEntity()
        {
            return new WebPortalUser
            {
                enabled = enabled,
                user_code = code,
                user_fname = firstName,
                user_lname = lastName,
                full_name = firstName + " " + lastName,
                username = username,
                password = password,
                action_name = homePage,
                acl = acl
            };
        }
    }

    public class UserEditModel : UserAddModel
    {
        public int id { get; set; }

        public override WebPortalUser ToEntity()
        {
            var entity = base.ToEntity();
            entity.user_id = id;
            return entity;
        }
    }

    public static class PasswordHash
    {
        /// <summary>A salted PBKDF2 hash: base64 of the 16-byte salt followed by the 32-byte hash.</summary>
        public static string HashPassword(string password)
        {
            // Each call draws a new random 16-byte salt, so the same password gives a different
            // string each time; to check a password, decode the 64 base64 characters, take the
            // first 16 bytes as the salt, and derive 32 bytes again with 10000 iterations.
            using var pbkdf2 = new Rfc2898DeriveBytes(password, 16, 10000);
            return Convert.ToBase64String(pbkdf2.Salt.Concat(pbkdf2.GetBytes(32)).ToArray());
        }
    }
}
