/*
 * Exercises TenantConfigurationManager through its async add, update, delete, default and read
 * methods. Each test starts on an empty folder from TestSupport.NewDataFolder, which points
 * XDG_DATA_HOME at a fresh temp folder before the manager is created. Persistence is checked by
 * creating a second manager over the same folder, and load behavior by writing
 * tenant_configurations.json under Galvedor/CredentialManager by hand. The last test links the
 * manager to EntraIdAuthenticationService and polls until the service's TenantName and ClientId
 * follow the default configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DSInternals.Win32.WebAuthn.Fido2UI;
using Xunit;

namespace CredentialManager.Tests
{
    /// <summary>
    /// The rules the tenant wizard and the Tenant Management tab rest on. Secrets stay empty: DPAPI
    /// exists only on Windows.
    /// </summary>
    public class TenantTests
    {
        /// <summary>
        /// TenantId and ClientId are derived from the name, so Tenant("First") gives First-tenant
        /// and First-client, which later asserts compare against.
        /// </summary>
        private static TenantConfiguration Tenant(string name)
        {
            return new TenantConfiguration { Id = Guid.NewGuid(), Name = name, TenantId = name + "-tenant", ClientId = name + "-client", ClientSecret = string.Empty };
        }

        private static TenantConfigurationManager NewManager()
        {
            // The new folder is set before the manager exists, so the manager starts with no
            // stored configurations.
            TestSupport.NewDataFolder();
            return new TenantConfigurationManager();
        }

        [Fact]
        public async Task Add_FirstBecomesDefault_AndNameIsUniqueInAnyCase()
        {
            var manager = NewManager();

            Assert.True(await manager.AddConfigurationAsync(Tenant("Contoso")));
            // Names clash regardless of case, so CONTOSO is refused after Contoso and only one
            // entry stays stored.
            Assert.False(await manager.AddConfigurationAsync(Tenant("CONTOSO")));

            var only = Assert.Single(await manager.GetAllConfigurationsAsync());
            Assert.True(only.IsDefault);
        }

        [Fact]
        public async Task SetDefault_MovesFlag_AndDeletingDefaultPromotesFirstRemaining()
        {
            var manager = NewManager();
            var first = Tenant("First");
            var second = Tenant("Second");
            var third = Tenant("Third");
            await manager.AddConfigurationAsync(first);
            await manager.AddConfigurationAsync(second);
            await manager.AddConfigurationAsync(third);

            Assert.True(await manager.SetDefaultConfigurationAsync(third.Id));
            Assert.Equal(third.Id, (await manager.GetDefaultConfigurationAsync()).Id);
            // Moving the default to third must also clear the flag on first, leaving exactly one
            // entry marked IsDefault.
            Assert.Single(await manager.GetAllConfigurationsAsync(), c => c.IsDefault);

            // Deleting the default leaves first and second, and the flag goes to first, the
            // earliest remaining in add order.
            Assert.True(await manager.DeleteConfigurationAsync(third.Id));
            Assert.Equal(first.Id, (await manager.GetDefaultConfigurationAsync()).Id);
        }

        [Fact]
        public async Task Update_RenamingOntoAnotherName_IsRefused()
        {
            var manager = NewManager();
            var first = Tenant("First");
            var second = Tenant("Second");
            await manager.AddConfigurationAsync(first);
            await manager.AddConfigurationAsync(second);

            // A new object named "first" is given second's Id. Renaming second onto a name that
            // differs only in case must be refused, and second keeps its name.
            var renamed = Tenant("first");
            renamed.Id = second.Id;
            Assert.False(await manager.UpdateConfigurationAsync(renamed));
            Assert.Equal("Second", (await manager.GetConfigurationByIdAsync(second.Id)).Name);
        }

        [Fact]
        public async Task NewManager_ReadsBackWhatAnEarlierOneSaved()
        {
            var manager = NewManager();
            var saved = Tenant("Saved");
            await manager.AddConfigurationAsync(saved);

            // A second manager over the same XDG_DATA_HOME must read back what the first saved,
            // including the default flag set on the first add.
            var loaded = Assert.Single(await new TenantConfigurationManager().GetAllConfigurationsAsync());
            Assert.Equal(saved.Id, loaded.Id);
            Assert.Equal("Saved-tenant", loaded.TenantId);
            Assert.Equal("Saved-client", loaded.ClientId);
            Assert.True(loaded.IsDefault);
        }

        [Fact]
        public async Task Load_UndecryptableSecret_LoadsAsEmptyWhileOthersLoad()
        {
            // Builds the path under the fresh data folder where the manager looks for its file.
            string folder = Path.Combine(TestSupport.NewDataFolder(), "Galvedor", "CredentialManager");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "tenant_configurations.json"), $$"""
                [
                  { "Id": "{{Guid.NewGuid()}}", "Name": "Broken", "TenantId": "t1", "ClientId": "c1", "ClientSecret": "bm90LWRwYXBp", "IsDefault": true },
                  { "Id": "{{Guid.NewGuid()}}", "Name": "Plain", "TenantId": "t2", "ClientId": "c2", "ClientSecret": "", "IsDefault": false }
                ]
                """);

            // Broken holds a non-empty ClientSecret that is expected to load as empty. Its other
            // fields and the Plain entry must still load, in file order.
            var configurations = await new TenantConfigurationManager().GetAllConfigurationsAsync();

            Assert.Equal(new[] { "Broken", "Plain" }, configurations.Select(c => c.Name));
            Assert.Equal(string.Empty, configurations[0].ClientSecret);
            Assert.Equal("t1", configurations[0].TenantId);
        }

        [Fact]
        public async Task Load_DamagedFile_RefusesChanges_AndKeepsTheFile()
        {
            string folder = Path.Combine(TestSupport.NewDataFolder(), "Galvedor", "CredentialManager");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "tenant_configurations.json");
            // Truncated JSON that cannot be parsed.
            const string damaged = "[ { \"Id\": \"";
            File.WriteAllText(file, damaged);
            var manager = new TenantConfigurationManager();

            // Both a change and a plain read must throw, and afterwards the file must still hold
            // exactly the damaged text.
            await Assert.ThrowsAnyAsync<Exception>(() => manager.AddConfigurationAsync(Tenant("New")));
            await Assert.ThrowsAnyAsync<Exception>(() => manager.GetAllConfigurationsAsync());
            Assert.Equal(damaged, File.ReadAllText(file));
        }

        [Fact]
        public async Task DefaultConfiguration_ReachesAuthenticationService_AtCreationAndOnChange()
        {
            var manager = NewManager();
            var first = Tenant("First");
            await manager.AddConfigurationAsync(first);

            // The service receives the manager and picks up its default configuration without any
            // further call, so the test polls instead of checking at once.
            var service = new EntraIdAuthenticationService(manager);
            await TestSupport.Until(() => service.TenantName == "First-tenant");
            Assert.Equal("First-client", service.ClientId);

            var second = Tenant("Second");
            await manager.AddConfigurationAsync(second);
            // Adding second leaves first as the default; only SetDefaultConfigurationAsync must
            // move the service to second's values.
            await manager.SetDefaultConfigurationAsync(second.Id);
            await TestSupport.Until(() => service.TenantName == "Second-tenant");
            Assert.Equal("Second-client", service.ClientId);
        }
    }
}
