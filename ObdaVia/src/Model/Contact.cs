namespace ObdaVia.Model
{
    /// <summary>
    /// A person the user writes to.
    /// </summary>
    public class Contact
    {
        public string Nickname { get; set; }

        public string PhoneNumber { get; set; }
    }
}
