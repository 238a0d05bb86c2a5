using System;

namespace IxvaNo.Classes
{
    public class UserDevice
    {
        public Guid Id { get; set; }
        public Guid AdminId { get; set; }
        public string Email { get; set; }
        public int PhoneCode { get; set; }
        public string Phone { get; set; }
        public string Username { get; set; }
        public bool IsNews { get; set; }
    }
}
