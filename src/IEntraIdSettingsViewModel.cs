using System.Threading.Tasks;

namespace DSInternals.Win32.WebAuthn.Fido2UI
{
    /// <summary>
    /// What MainWindow needs of the settings view model to control startup sign-in.
    /// </summary>
    public interface IEntraIdSettingsViewModel
    {
        void DisableInitialAuthentication();

        Task InitiateAuthenticationAsync();
    }
}
