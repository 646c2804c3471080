/*
 * Builds an Azure Key Vault SecretClient once at construction, using a client-secret credential
 * whose tenant, client ID, secret and vault URI all come from the Secrets class.
 */
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Microsoft.Extensions.Configuration;

namespace CheopsWorkerService.Services
{
    public class KeyVaultService
    {
        public SecretClient Client { get; }

        public KeyVaultService(IConfiguration configuration)
        {
            var credentials = new ClientSecretCredential(Secrets.KeyVaultTenantId, Secrets.KeyVaultClientId, Secrets.KeyVaultClientSecret);

            Client = new SecretClient(new Uri(Secrets.KeyVaultUrl), credentials);
        }
    }
}
