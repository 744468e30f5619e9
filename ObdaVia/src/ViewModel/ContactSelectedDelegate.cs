namespace ObdaVia.ViewModel
{
    /// <summary>
    /// A delegate called when the selection for a contact changed.
    /// </summary>
    /// <param name="contact">The contact related to the selection.</param>
    public delegate void ContactSelected(ContactViewModel contact);
}
