namespace ObdaVia.Model
{
    /// <summary>
    /// The user of this phone.
    /// </summary>
    public class User : Contact
    {
    }
}
