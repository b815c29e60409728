/*
 * Holds the signed-in user in static state and notifies subscribers whenever it is set or cleared.
 * SetUser and both SetEmailUser overloads pass the user through NormalizeUser. NormalizeUser trims
 * the fields, recovers an email from UserName or Phone when Email is blank, copies the email into
 * UserName and fills a default user type. UserChanged handlers run synchronously on the caller's
 * thread.
 */
using System;

namespace RotateWaypointsPlugin1
{
    public sealed class QuantumUser
    {
        public string Email { get; set; }
        public string UserName { get; set; }
        public string Phone { get; set; }
        public string UserType { get; set; }
        public string AvatarUrl { get; set; }
    }

    public static class QuantumSession
    {
        public static QuantumUser CurrentUser { get; private set; }

        public static bool IsLoggedIn
        {
            get { return CurrentUser != null; }
        }

        public static event Action<QuantumUser> UserChanged;

        public static void SetUser(QuantumUser user)
        {
            // NormalizeUser edits the passed object in place, and that same instance is stored, so
            // the caller's object reflects the changes.
            CurrentUser = NormalizeUser(user);
            RaiseUserChanged(CurrentUser);
        }

        /// <summary>
        /// An empty or null email still creates a non-null user, so IsLoggedIn becomes true.
        /// </summary>
        public static void SetEmailUser(string email, string userType)
        {
            email = (email ?? "").Trim();

            QuantumUser user = new QuantumUser();
            user.Email = email;
            user.UserName = email;
            user.UserType = string.IsNullOrWhiteSpace(userType) ? "普通用户" : userType.Trim();

            SetUser(user);
        }

        public static void SetEmailUser(string email)
        {
            SetEmailUser(email, "普通用户");
        }

        public static void Logout()
        {
            CurrentUser = null;
            RaiseUserChanged(null);
        }

        private static void RaiseUserChanged(QuantumUser user)
        {
            // Copying the delegate to a local keeps the null check and the call consistent if a
            // handler unsubscribes in between.
            Action<QuantumUser> handler = UserChanged;
            if (handler != null)
                handler(user);
        }

        private static QuantumUser NormalizeUser(QuantumUser user)
        {
            if (user == null)
                return null;

            if (!string.IsNullOrWhiteSpace(user.Email))
                user.Email = user.Email.Trim();

            if (!string.IsNullOrWhiteSpace(user.UserName))
                user.UserName = user.UserName.Trim();

            if (!string.IsNullOrWhiteSpace(user.Phone))
                user.Phone = user.Phone.Trim();

            // 当前邮箱登录不需要手机号。遇到旧版本曾经把邮箱写入 UserName/Phone 的情况，这里统一纠正。
            if (string.IsNullOrWhiteSpace(user.Email) && IsEmailLike(user.UserName))
                user.Email = user.UserName.Trim();

            // Phone is used only when UserName did not already supply an email, so UserName wins
            // when both look like one.
            if (string.IsNullOrWhiteSpace(user.Email) && IsEmailLike(user.Phone))
                user.Email = user.Phone.Trim();

            if (!string.IsNullOrWhiteSpace(user.Email))
                user.UserName = user.Email;

            if (string.IsNullOrWhiteSpace(user.UserType))
                user.UserType = "普通用户";

            return user;
        }

        private static bool IsEmailLike(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            value = value.Trim();
            int at = value.IndexOf('@');
            if (at <= 0 || at >= value.Length - 1)
                return false;

            int dot = value.IndexOf('.', at + 1);
            if (dot <= at + 1 || dot >= value.Length - 1)
                return false;

            if (value.Contains(" "))
                return false;

            return true;
        }
    }
}
