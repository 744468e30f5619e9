namespace ObdaVia.ViewModel
{
    /// <summary>
    /// A delegate indicating that a contact image changed.
    /// </summary>
    public delegate void ContactImageChanged();
}
