/*
 * Authenticates and manages members across two stores: an inner SqlMembershipProvider for SQL
 * accounts and ADHelpers lookups plus LDAP binds for directory accounts. Lookups try the SQL store
 * first and fall back to the directory, while every create, change, reset and delete goes to the
 * inner provider. Initialize must run before any other call, because it configures the inner
 * provider that supplies ApplicationName, PasswordFormat and the other settings. ResetNewPassword
 * skips the inner provider and calls a stored procedure directly, using EncodePassword to store
 * the password the way the SQL store would.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Configuration.Provider;
using System.Data;
using System.Data.Common;
using System.DirectoryServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Configuration;
using System.Web.Security;
using Catalyst.SharePoint.ActiveDirectory;

namespace Catalyst.SharePoint.Authentication
{
    /// <summary>
    /// Membership over two account stores: the SQL accounts (clients) through a wrapped
    /// SqlMembershipProvider, and the directory accounts (consultants) through the ActiveDirectory
    /// part. Directory accounts are read and signed in only; every change goes to the SQL store.
    /// </summary>
    public class HybridProvider : MembershipProvider
    {
        /// <summary>
        /// Internal are the directory accounts, External the SQL accounts.
        /// </summary>
        public enum ProviderType
        {
            Internal,
            External,
            /// <summary>
            /// Both reads both stores in GetAllUsers(ProviderType). Any value except Internal
            /// includes the SQL store, and any value except External includes the directory.
            /// </summary>
            Both
        }

        /// <summary>
        /// Unusable until Initialize configures it. All SQL-side work and every password and policy
        /// setting exposed below come from this instance.
        /// </summary>
        private SqlMembershipProvider _sqlProvider = new SqlMembershipProvider();

        /// <summary>
        /// The SQL store reads its connection string and application name from the same settings
        /// as HybridRoller and HybridProfiler; the other attributes pass on as they are.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config)
        {
            // A copy, so the connection string and application name overrides reach only the inner
            // provider and not the collection given to base.Initialize.
            NameValueCollection sqlConfig = new NameValueCollection(config);
            sqlConfig["connectionStringName"] = "HybridProvider_SQLServer";
            sqlConfig["applicationName"] = ConfigurationManager.AppSettings["HybridProvider_ApplicationName"];

            base.Initialize(name, config);
            // Both providers are initialized under the same name. From here on, ApplicationName
            // and the password settings reflect sqlConfig.
            _sqlProvider.Initialize(name, sqlConfig);
        }

        /// <summary>
        /// "DOMAIN\user" and "provider:user" both give "user".
        /// </summary>
        public static string GetDomainlessLoginName(string loginName)
        {
            // "DOMAIN\jdoe" gives index 6 and so "jdoe". "a:b\c" cuts after the last separator and
            // gives "c". With no separator, LastIndexOfAny returns -1, so the substring starts at
            // 0 and the whole name is returned.
            return loginName.Substring(loginName.LastIndexOfAny(new char[] { '\\', ':' }) + 1);
        }

        public bool IsSQLUser(string username)
        {
            // A name found in the SQL store counts as SQL even if the directory holds the same
            // name. Passing false avoids touching the account's activity date.
            return _sqlProvider.GetUser(username, false) != null;
        }

        public MembershipUserCollection GetAllUsers(ProviderType type)
        {
            MembershipUserCollection users = new MembershipUserCollection();
            int total;

            if (type != ProviderType.Internal)
            {
                // Page 0 with size int.MaxValue fetches every SQL account in one page. The total
                // is not needed.
                foreach (MembershipUser user in _sqlProvider.GetAllUsers(0, int.MaxValue, out total))
                    users.Add(user);
            }
            if (type != ProviderType.External)
            {
                // Directory profiles come after the SQL accounts and are converted by
                // ToMembershipUser.
                foreach (ADUser user in ADHelpers.GetProfiles(string.Empty, null))
                    users.Add(ToMembershipUser(user));
            }
            return users;
        }

        /// <summary>
        /// Sets a SQL account's password without the old one or the answer, through the
        /// HybridProvider_ResetPassword procedure, encoded as the SQL store encodes passwords.
        /// </summary>
        public void ResetNewPassword(string username, string newPassword)
        {
            // A fresh 16-byte salt for each reset, Base64-encoded into a 24-character string and
            // stored alongside the new password.
            byte[] saltBytes = new byte[16];
            RandomNumberGenerator.Create().GetBytes(saltBytes);
            string salt = Convert.ToBase64String(saltBytes);

            ConnectionStringSettings connectionString = ConfigurationManager.ConnectionStrings["HybridProvider_SQLServer"];
            // An empty ProviderName falls back to the SqlClient factory. If the
            // HybridProvider_SQLServer entry is missing, connectionString is null and this line
            // throws.
            DbProviderFactory factory = string.IsNullOrEmpty(connectionString.ProviderName) ? System.Data.SqlClient.SqlClientFactory.Instance : DbProviderFactories.GetFactory(connectionString.ProviderName);

            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = connectionString.ConnectionString;
                connection.Open();

                DbCommand command = factory.CreateCommand();
                command.Connection = connection;
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = "HybridProvider_ResetPassword";
                // Taken from the inner provider, so the procedure targets the same application as
                // every other call.
                AddParameter(command, "@ApplicationName", ApplicationName, ParameterDirection.Input);
                AddParameter(command, "@UserName", username, ParameterDirection.Input);
                AddParameter(command, "@NewPassword", EncodePassword(newPassword, salt), ParameterDirection.Input);
                AddParameter(command, "@PasswordSalt", salt, ParameterDirection.Input);
                // MembershipPasswordFormat as an int (Clear 0, Hashed 1, Encrypted 2). It must
                // match the format EncodePassword applied to @NewPassword.
                AddParameter(command, "@PasswordFormat", (int)PasswordFormat, ParameterDirection.Input);
                // The return parameter has a null value and so carries no type; DbType is set
                // explicitly to read it as Int32.
                DbParameter returnValue = AddParameter(command, "@ReturnVal", null, ParameterDirection.ReturnValue);
                returnValue.DbType = DbType.Int32;

                command.ExecuteNonQuery();

                // Only an int 0 counts as success. Null, DBNull or any other code raises
                // ProviderException.
                if (!(returnValue.Value is int) || (int)returnValue.Value != 0)
                    throw new ProviderException(string.Format("The password of {0} could not be set.", username));
            }
        }

        #region MembershipProvider

        public override bool ValidateUser(string username, string password)
        {
            // A SQL account is checked only against the SQL store. A wrong password there never
            // falls through to the directory.
            if (IsSQLUser(username))
                return _sqlProvider.ValidateUser(username, password);

            // An empty password would bind anonymously, which the directory accepts.
            if (string.IsNullOrEmpty(password))
                return false;

            try
            {
                // The user's distinguished name is looked up by samaccountname and then bound with
                // the given password. An unknown user, a wrong password or an unreachable server
                // all throw and end as false.
                string distinguishedName = ADHelpers.GetPropertyFromOtherProperty("samaccountname", username, "distinguishedName");
                using (DirectoryEntry entry = ADHelpers.GetDirectoryEntry(ConfigurationManager.ConnectionStrings["LocalAdServer"].ConnectionString, distinguishedName, password))
                using (DirectorySearcher search = new DirectorySearcher(entry, "(objectClass=*)"))
                {
                    search.SearchScope = SearchScope.Base;
                    // A base-scope search reads only the bound entry, which forces the bind.
                    // Reaching the next line without an exception is the whole test.
                    search.FindOne();
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status)
        {
            // New accounts are always SQL accounts.
            return _sqlProvider.CreateUser(username, password, email, passwordQuestion, passwordAnswer, isApproved, providerUserKey, out status);
        }

        /// <summary>
        /// The SQL account of that name, else the directory account.
        /// </summary>
        public override MembershipUser GetUser(string username, bool userIsOnline)
        {
            // userIsOnline only affects the SQL lookup; the directory lookup ignores it.
            MembershipUser user = _sqlProvider.GetUser(username, userIsOnline);
            if (user != null)
                return user;

            // '%' is stripped before searching. Exactly one profile must match; zero or several
            // matches give null.
            List<ADUser> users = ADHelpers.GetProfiles(username.Replace("%", string.Empty), null);
            return users.Count == 1 ? ToMembershipUser(users[0]) : null;
        }

        public override MembershipUser GetUser(object providerUserKey, bool userIsOnline)
        {
            // Key lookups reach only the SQL store, so a directory user built by ToMembershipUser
            // is not found by its key here.
            return _sqlProvider.GetUser(providerUserKey, userIsOnline);
        }

        /// <summary>
        /// The SQL account with that e-mail, else the directory account.
        /// </summary>
        public override string GetUserNameByEmail(string email)
        {
            string username = _sqlProvider.GetUserNameByEmail(email);
            if (username != null)
                return username;

            username = ADHelpers.GetPropertyFromOtherProperty("mail", email, "samaccountname");
            // The directory helper reports no match with the text "User not found.", which is
            // mapped to null.
            return username.Equals("User not found.") ? null : username;
        }

        /// <summary>
        /// From here through UnlockUser, each call goes to the SQL store only; a directory name is
        /// passed to the inner provider unchanged.
        /// </summary>
        public override bool ChangePassword(string username, string oldPassword, string newPassword)
        {
            return _sqlProvider.ChangePassword(username, oldPassword, newPassword);
        }

        public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer)
        {
            return _sqlProvider.ChangePasswordQuestionAndAnswer(username, password, newPasswordQuestion, newPasswordAnswer);
        }

        public override string ResetPassword(string username, string answer)
        {
            return _sqlProvider.ResetPassword(username, answer);
        }

        public override string GetPassword(string username, string answer)
        {
            return _sqlProvider.GetPassword(username, answer);
        }

        public override void UpdateUser(MembershipUser user)
        {
            _sqlProvider.UpdateUser(user);
        }

        public override bool DeleteUser(string username, bool deleteAllRelatedData)
        {
            return _sqlProvider.DeleteUser(username, deleteAllRelatedData);
        }

        public override bool UnlockUser(string userName)
        {
            return _sqlProvider.UnlockUser(userName);
        }

        public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords)
        {
            // Paging arguments are ignored. With 40 SQL and 10 directory accounts, any page
            // request returns all 50 and totalRecords is 50.
            MembershipUserCollection users = GetAllUsers(ProviderType.Both);
            totalRecords = users.Count;
            return users;
        }

        public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            // Name and e-mail searches cover only the SQL store, unlike GetUser and
            // GetUserNameByEmail.
            return _sqlProvider.FindUsersByName(usernameToMatch, pageIndex, pageSize, out totalRecords);
        }

        public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords)
        {
            return _sqlProvider.FindUsersByEmail(emailToMatch, pageIndex, pageSize, out totalRecords);
        }

        public override int GetNumberOfUsersOnline()
        {
            return _sqlProvider.GetNumberOfUsersOnline();
        }

        public override string ApplicationName
        {
            get { return _sqlProvider.ApplicationName; }
            // Assignments are discarded; the value set in Initialize from
            // HybridProvider_ApplicationName stays in force.
            set { }
        }

        /// <summary>
        /// Each policy value mirrors the inner provider, so sqlConfig decides them, including for
        /// directory accounts.
        /// </summary>
        public override bool EnablePasswordRetrieval { get { return _sqlProvider.EnablePasswordRetrieval; } }
        public override bool EnablePasswordReset { get { return _sqlProvider.EnablePasswordReset; } }
        public override bool RequiresQuestionAndAnswer { get { return _sqlProvider.RequiresQuestionAndAnswer; } }
        public override bool RequiresUniqueEmail { get { return _sqlProvider.RequiresUniqueEmail; } }
        public override int MaxInvalidPasswordAttempts { get { return _sqlProvider.MaxInvalidPasswordAttempts; } }
        public override int PasswordAttemptWindow { get { return _sqlProvider.PasswordAttemptWindow; } }
        public override MembershipPasswordFormat PasswordFormat { get { return _sqlProvider.PasswordFormat; } }
        public override int MinRequiredPasswordLength { get { return _sqlProvider.MinRequiredPasswordLength; } }
        public override int MinRequiredNonAlphanumericCharacters { get { return _sqlProvider.MinRequiredNonAlphanumericCharacters; } }
        public override string PasswordStrengthRegularExpression { get { return _sqlProvider.PasswordStrengthRegularExpression; } }

        #endregion

        #region Private Methods

        private MembershipUser ToMembershipUser(ADUser user)
        {
            // A missing mail gives a null e-mail. A missing whencreated falls back to
            // LastUpdatedDate, and a present one is parsed by Convert.ToDateTime with the current
            // culture.
            string email = user.Properties.ContainsKey("mail") ? user.Properties["mail"] : null;
            DateTime created = user.Properties.ContainsKey("whencreated") ? Convert.ToDateTime(user.Properties["whencreated"]) : user.LastUpdatedDate;
            // The user name doubles as the provider key. The user is approved and not locked out,
            // with no question or comment, and a lockout date of DateTime.MinValue.
            return new MembershipUser(Name, user.UserName, user.UserName, email, null, null, true, false, created, user.LastActivityDate, user.LastActivityDate, user.LastUpdatedDate, DateTime.MinValue);
        }

        /// <summary>
        /// The password as the SQL store keeps it: hashed with the salt, encrypted with it, or clear.
        /// </summary>
        private string EncodePassword(string password, string salt)
        {
            // Clear passwords are stored as given, and the salt goes unused.
            if (PasswordFormat == MembershipPasswordFormat.Clear)
                return password;

            byte[] saltBytes = Convert.FromBase64String(salt);
            byte[] passwordBytes = Encoding.Unicode.GetBytes(password);
            // Salt bytes followed by the UTF-16 password: a 16-byte salt plus "abc" (6 bytes)
            // gives 22 bytes.
            byte[] bytes = new byte[saltBytes.Length + passwordBytes.Length];
            Buffer.BlockCopy(saltBytes, 0, bytes, 0, saltBytes.Length);
            Buffer.BlockCopy(passwordBytes, 0, bytes, saltBytes.Length, passwordBytes.Length);

            // EncryptPassword is the base MembershipProvider method, and its result is
            // Base64-encoded for storage.
            if (PasswordFormat == MembershipPasswordFormat.Encrypted)
                return Convert.ToBase64String(EncryptPassword(bytes));

            // As the SQL store does: the membership section's algorithm, else the machine key's.
            string algorithm = Membership.HashAlgorithmType;
            if (string.IsNullOrEmpty(algorithm))
                algorithm = ((MachineKeySection)WebConfigurationManager.GetSection("system.web/machineKey")).Validation.ToString();

            // The algorithm name is resolved by HashAlgorithm.Create. A machine key validation of
            // SHA1, for example, gives "SHA1".
            using (HashAlgorithm hash = HashAlgorithm.Create(algorithm))
            {
                return Convert.ToBase64String(hash.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// Creates the parameter, adds it to the command and returns it, so a caller can read a
        /// ReturnValue parameter after execution.
        /// </summary>
        private static DbParameter AddParameter(DbCommand command, string name, object value, ParameterDirection direction)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            parameter.Direction = direction;
            command.Parameters.Add(parameter);
            return parameter;
        }

        #endregion
    }
}
