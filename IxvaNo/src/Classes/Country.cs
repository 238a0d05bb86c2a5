using System;

namespace IxvaNo.Classes
{
    public class Country
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int PhoneCode { get; set; }
    }
}
