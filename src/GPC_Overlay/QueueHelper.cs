using System;
using System.Collections.Concurrent;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;

namespace GPC_Overlay
{
    // The roles' queue calls; queues are created when missing.
    public class QueueHelper
    {
        CloudQueueClient client;

        public QueueHelper(string connectionString)
        {
            client = CloudStorageAccount.Parse(connectionString).CreateCloudQueueClient();
        }

        // Queues this process created.
        static readonly ConcurrentDictionary<Uri, bool> created = new ConcurrentDictionary<Uri, bool>();

        CloudQueue Queue(string queue)
        {
            CloudQueue cloudQueue = client.GetQueueReference(queue);
            if (!created.ContainsKey(cloudQueue.Uri))
                created[cloudQueue.Uri] = cloudQueue.CreateIfNotExists();
            return cloudQueue;
        }

        // True, with the message, when there is one; it stays on the queue.
        public static bool PeekMessage(string connectionString, string queue, ref CloudQueueMessage message)
        {
            CloudQueueMessage peeked = new QueueHelper(connectionString).Queue(queue).PeekMessage();
            if (peeked == null)
                return false;
            message = peeked;
            return true;
        }

        public void GetApproxMessageCount(string queue, ref int count)
        {
            CloudQueue cloudQueue = Queue(queue);
            cloudQueue.FetchAttributes();
            count = cloudQueue.ApproximateMessageCount ?? 0;
        }

        // False when the queue is empty.
        public bool GetMessage(string queue, ref CloudQueueMessage message)
        {
            CloudQueueMessage taken = Queue(queue).GetMessage();
            if (taken == null)
                return false;
            message = taken;
            return true;
        }

        // A message that another receiver took meanwhile (Azurite's concurrent gets do that) is not
        // this one's to delete.
        public void DeleteMessage(string queue, CloudQueueMessage message)
        {
            try
            {
                Queue(queue).DeleteMessage(message);
            }
            catch (StorageException e) when (e.RequestInformation.ErrorCode == "MessageNotFound")
            {
            }
        }

        public void ClearQueue(string queue)
        {
            Queue(queue).Clear();
        }

        public static void PutMessageStatic(string connectionString, string queue, CloudQueueMessage message)
        {
            new QueueHelper(connectionString).Queue(queue).AddMessage(message);
        }
    }
}
