namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// A user found by EntraIdClient.SearchUsersAsync.
    /// </summary>
    public class EntraIdUserSearchResult
    {
        public string ObjectId { get; set; }

        public string DisplayName { get; set; }

        public string Upn { get; set; }
    }
}
