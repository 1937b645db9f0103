/*
 * Holds a user's login, contact email, password, and first and last names as plain settable
 * properties.
 */
namespace Guru.DynamicCalendar.Plugins
{
    public class User
    {
        public string Login { get; set; }

        public string ContactEmail { get; set; }

        public string Password { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }
    }
}
