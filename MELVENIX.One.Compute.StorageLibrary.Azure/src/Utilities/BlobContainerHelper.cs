/*
 * Builds one container client from the URI and lists a single level of a folder, with '/' as the
 * delimiter so deeper blobs come back grouped as folder entries. All results are collected into a
 * list before returning.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using MELVENIX.One.Compute.Core.ServiceContracts;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Utilities
{
    /// <summary>
    /// Lists a blob container as folders and blobs.
    /// </summary>
    public class BlobContainerHelper
    {
        private readonly ILogger logger;
        private readonly BlobContainerClient containerClient;

        public BlobContainerHelper(ILogger logger, Uri containerUri)
        {
            this.logger = logger;
            containerClient = new BlobContainerClient(containerUri);
        }

        /// <summary>
        /// The folders and blobs directly under the folder prefix; folder items end with '/'.
        /// </summary>
        public async Task<IEnumerable<BlobHierarchyItem>> GetBlobHierarchyItemsAsync(string prefix)
        {
            // Adding '/' keeps prefix "files" from also matching "files2/..." and limits the
            // listing to what is inside the folder.
            var folder = prefix.EndsWith("/") ? prefix : prefix + "/";
            logger?.LogInformation(nameof(BlobContainerHelper), $"Listing {folder} in {containerClient.Name}");
            var items = new List<BlobHierarchyItem>();
            // Every page of the async listing is read before returning, so callers get a complete
            // list.
            await foreach (var item in containerClient.GetBlobsByHierarchyAsync(BlobTraits.None, BlobStates.None, "/", folder, default))
            {
                items.Add(item);
            }
            return items;
        }
    }
}
