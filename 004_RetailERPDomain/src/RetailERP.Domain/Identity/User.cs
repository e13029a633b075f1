/*
 * Defines a user with a required username and display name. Both are trimmed and keep their case,
 * so "Alice" and "alice" stay distinct usernames.
 */
using RetailERP.Domain.Common;

namespace RetailERP.Domain.Identity
{
    public sealed class User : EntityBase
    {
        public User(string username, string displayName)
        {
            // The username is checked first, so when both values are blank only the username error
            // is thrown.
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new BusinessException("Username is required.");
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                throw new BusinessException("Display name is required.");
            }

            Username = username.Trim();
            DisplayName = displayName.Trim();
        }

        public string Username { get; private set; }

        public string DisplayName { get; private set; }
    }
}
