/*
 * Wraps Azure blob storage for the roles. Every call gets its block blob reference through Blob,
 * which creates a missing container on its first use in the process. Upload, download and delete
 * are thin calls on that reference. PutBlock appends text as a new committed block while other
 * processes append to the same blob, retrying under an ETag condition until its own commit
 * succeeds.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace GPC_Overlay
{
    // The roles' blob calls; containers are created when missing.
    public class BlobHelper
    {
        CloudBlobClient client;

        public BlobHelper(string connectionString)
        {
            client = CloudStorageAccount.Parse(connectionString).CreateCloudBlobClient();
        }

        // Containers this process created.
        static readonly ConcurrentDictionary<System.Uri, bool> created = new ConcurrentDictionary<System.Uri, bool>();

        /// <summary>
        /// A container's URI is recorded after one CreateIfNotExists call, so later calls in this
        /// process skip that request; the stored bool is never read.
        /// </summary>
        CloudBlockBlob Blob(string container, string blob)
        {
            CloudBlobContainer blobContainer = client.GetContainerReference(container);
            if (!created.ContainsKey(blobContainer.Uri))
                created[blobContainer.Uri] = blobContainer.CreateIfNotExists();
            return blobContainer.GetBlockBlobReference(blob);
        }

        public void BlobStreamDownload(string container, string blob, string localFile)
        {
            Blob(container, blob).DownloadToFile(localFile, FileMode.Create);
        }

        public static void PutBlobText(string connectionString, string container, string blob, string text)
        {
            new BlobHelper(connectionString).Blob(container, blob).UploadText(text);
        }

        public void GetBlob(string container, string blob, ref string text)
        {
            text = Blob(container, blob).DownloadText();
        }

        public void DeleteBlob(string container, string blob)
        {
            Blob(container, blob).DeleteIfExists();
        }

        // Appends text as one more block. When another writer commits in between, the commit is
        // refused, and both are tried again.
        public static void PutBlock(string connectionString, string container, string blob, string blockId, string text)
        {
            CloudBlockBlob blockBlob = new BlobHelper(connectionString).Blob(container, blob);
            // Block ids must be Base64, and encoding the caller's id keeps distinct ids distinct.
            string id = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(blockId));
            while (true)
            {
                // The block is staged again on each try, because another writer's commit drops
                // blocks it does not list.
                blockBlob.PutBlock(id, new MemoryStream(Encoding.UTF8.GetBytes(text)), null);
                // With no blob yet, the commit fails if one appears meanwhile; otherwise the
                // commit is tied to the ETag read by Exists, so any commit in between makes it
                // fail.
                AccessCondition unchanged = AccessCondition.GenerateIfNotExistsCondition();
                List<string> ids = new List<string>();
                if (blockBlob.Exists())
                {
                    unchanged = AccessCondition.GenerateIfMatchCondition(blockBlob.Properties.ETag);
                    ids = blockBlob.DownloadBlockList(BlockListingFilter.Committed, unchanged).Select(block => block.Name).ToList();
                }
                // The new id goes last, so blocks keep the order of their commits.
                ids.Add(id);
                // Exists read the old content's MD5.
                blockBlob.Properties.ContentMD5 = null;
                try
                {
                    blockBlob.PutBlockList(ids, unchanged);
                    return;
                }
                catch (StorageException e) when (new[] { "ConditionNotMet", "BlobAlreadyExists", "InvalidBlockList" }.Contains(e.RequestInformation.ErrorCode))
                {
                }
            }
        }
    }
}
