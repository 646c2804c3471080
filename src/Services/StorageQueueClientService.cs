/*
 * Sends text to a fixed storage queue as base64 of its UTF-8 bytes, using one QueueClient built
 * from a key vault secret in the constructor and reused for every send.
 */
using Azure.Storage.Queues;
using CheopsWorkerService.Models;
using Microsoft.Extensions.Configuration;
using System;
using System.Text;

namespace CheopsWorkerService.Services
{
    public class StorageQueueClientService
    {
        private readonly string QueueConnString;
        private const string queueName = "cheops-test";
        private readonly QueueClient _queueClient;
        private readonly IConfiguration _configuration;

        public StorageQueueClientService(IConfiguration configuration, KeyVaultService keyVaultService)
        {
            // Read synchronously in the constructor, so a failed secret lookup throws here and no
            // instance is created.
            QueueConnString = keyVaultService.Client.GetSecret("StorageQueueConnectionString").Value.Value;
            _configuration = configuration;
            _queueClient = new QueueClient(QueueConnString, queueName);
        }

        public void SendMessage(string message)
        {
            // Receivers must base64-decode and then read UTF-8 to get the text back; for example
            // "hi" becomes bytes 0x68 0x69 and is sent as "aGk=".
            _queueClient.SendMessage(Base64Encode(message));
        }

        private string Base64Encode(string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }

    }
}
