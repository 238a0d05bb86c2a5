using System;

namespace IxvaNo.Classes
{
    public class UserAdmin
    {
        public Guid Id { get; set; }
        public string Login { get; set; }
        public string Username { get; set; }
        public byte Level { get; set; }
        public TimeSpan LastActivity { get; set; }
    }
}
