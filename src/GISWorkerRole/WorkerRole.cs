/*
 * Runs an endless job loop for a polygon overlay. Each pass waits for an input message naming a
 * base layer, an overlay layer and an operation. It downloads and parses both layers and keeps
 * this instance's share of base polygons. Each base polygon and its linked overlay polygons are
 * then written as a task blob plus a task queue message. The loop then takes task messages, clips
 * each pair, collects results in outputBlob (flushed as blocks of resultdynamic.xml), counts
 * progress through "done" messages, and finally posts the stage timings. The order _parseFiles,
 * _createGraph, _writeTasks matters, because each step fills the static polygon lists the next one
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Queue;
using GPC_Overlay;

namespace GISWorkerRole
{
    public class WorkerRole : RoleEntryPoint
    {
        string connectionString;

        /// <summary>
        /// Static copy of the connection string, read by the static thread-pool callbacks
        /// putMessage and putTaskMessage.
        /// </summary>
        static string connectionstring;
        /// <summary>
        /// Clipped-polygon text waiting to be written as a block; _processPolygon appends to it and
        /// Run writes what is left when a job ends.
        /// </summary>
        public StringBuilder outputBlob = new StringBuilder();

        /// <summary>
        /// Per-job stage timings built up with Add; Run resets them to zero at the start of each
        /// pass, so they never carry over between jobs.
        /// </summary>
        private TimeSpan fileDownloadTime = TimeSpan.Zero;
        private TimeSpan parseTime = TimeSpan.Zero;
        private TimeSpan graphCreation = TimeSpan.Zero;
        private TimeSpan totalTaskCreationTime = TimeSpan.Zero;
        private TimeSpan taskUploadingTime = TimeSpan.Zero;
        private TimeSpan taskDownloadingTime = TimeSpan.Zero;
        private TimeSpan processingTime = TimeSpan.Zero;

        string instance_id;

        //base and overlay layer names, not in environment.
        string baseLayer;
        string overlayLayer;

        //the parse method is not in environment.
        string op;

        public static List<string> blobs = null;
        /// <summary>
        /// basePoly holds only this instance's range of base polygons; overlayPoly holds the full
        /// overlay layer until _createGraph clears it.
        /// </summary>
        public static List<Polygon> basePoly = null;
        public static List<Polygon> overlayPoly = null;
        public static int concurrencyLimit = 8;
        /// <summary>
        /// Marked atomic, but nothing changes these with Interlocked; processed is
        /// only ever set to 1.
        /// </summary>
        public static int currentOps = 0; //atomic
        public static int processed = 0; // atomic
        public static int toprocess = 0; //atomic
        /// <summary>
        /// Total base polygon count of the whole layer, taken before this instance's range is cut;
        /// Run's result loop waits for this many results.
        /// </summary>
        private int numMessages;
        private List<string> taskIds;

        public override void Run()
        {
            //Main Execution Thread

            //set up all environment variables
            connectionString = RoleEnvironment.GetConfigurationSettingValue("DataConnectionString");
            // The instance field cannot be read from the static callbacks, so it is copied to the
            // static field here.
            connectionstring = connectionString;

            instance_id = RoleEnvironment.CurrentRoleInstance.Id;

            while (true)
            {
                // The timing fields accumulate with Add, so they must be zeroed before each new
                // job.
                fileDownloadTime = TimeSpan.Zero;
                parseTime = TimeSpan.Zero;
                graphCreation = TimeSpan.Zero;
                totalTaskCreationTime = TimeSpan.Zero;
                taskUploadingTime = TimeSpan.Zero;
                taskDownloadingTime = TimeSpan.Zero;
                processingTime = TimeSpan.Zero;
                QueueHelper Qhelper = new QueueHelper(connectionString);
                // Placeholder message, needed because the queue helpers fill it through a ref
                // parameter.
                CloudQueueMessage msg = new CloudQueueMessage("");
                DateTime start = DateTime.Now;

                //read the message.
                while (!QueueHelper.PeekMessage(connectionString, "inputqueuedynamic", ref msg))
                {
                    Thread.Sleep(5000);
                }
                taskIds = new List<string>();
               
                Parser.logEntry("Got the inputs and parsing starts at: " + DateTime.Now.ToString(), "Information");
              
                // Parse files into Polygon Data Structure
                var parseStart = DateTime.Now;
                _parseFiles(msg);
                // _parseFiles includes the blob downloads, so their time is subtracted. For
                // example, 12 s in _parseFiles with 5 s of downloading gives a parseTime of 7 s.
                parseTime = parseTime.Add(DateTime.Now.Subtract(parseStart) - fileDownloadTime);

                Parser.logEntry("Parsing ends and task creation starts at: " + DateTime.Now.ToString(), "Information");
              
                // Generate graph
                var grphCrStart = DateTime.Now;
                _createGraph();
                graphCreation = graphCreation.Add(DateTime.Now.Subtract(grphCrStart));
         
                Parser.logEntry("task creation ends and blob uploading starts at: " + DateTime.Now.ToString(), "Information");

                //Create Overlay Tasks - splitting by base polygon (and uploading them to blob storage
                var corePartStart = DateTime.Now;
                _writeTasks();
                totalTaskCreationTime = totalTaskCreationTime.Add(DateTime.Now.Subtract(corePartStart));

                Parser.logEntry("Blob uploading ends and overlay processing starts at " + DateTime.Now.ToString(), "Information");

                //Process the polygons

                var ovlStart = DateTime.Now;

                int approxMessageCount = 0;
                
                // Each pass refreshes the approximate result count and tries to take one task
                // message, without sleeping. A task message is deleted only when _handleBlob
                // reports it done, so a failed task stays on the queue.
                while (approxMessageCount < numMessages)
                {
                    Qhelper.GetApproxMessageCount("gpcresultdynamic", ref approxMessageCount);

                    if (Qhelper.GetMessage("gpcworkersdynamic", ref msg))
                    {
                        if (_handleBlob(msg.AsString, DateTime.Now))
                            Qhelper.DeleteMessage("gpcworkersdynamic", msg);
                    }
                }

                // What is left of the results after the last task is written as one last block.
                BlobHelper.PutBlock(connectionString, "gpcfilesdynamic", "resultdynamic.xml", Guid.NewGuid().ToString(), outputBlob.ToString());
                // Cleared so the next job's results do not start with this job's text.
                outputBlob.Clear();

                processingTime = processingTime.Add(DateTime.Now.Subtract(ovlStart));
                
                processed = 1;

                // Seven values, each followed by '{' (so there is a trailing '{'). Note that
                // processingTime comes before taskDownloadingTime in this message.
                QueueHelper.PutMessageStatic(connectionString, "timingqueuedynamic", new CloudQueueMessage(  fileDownloadTime.TotalSeconds.ToString() + "{" +
                                                                                                        parseTime.TotalSeconds.ToString() + "{" + 
                                                                                                        graphCreation.TotalSeconds.ToString() + "{" + 
                                                                                                        totalTaskCreationTime.TotalSeconds.ToString() + "{" + 
                                                                                                        taskUploadingTime.TotalSeconds.ToString() + "{" + 
                                                                                                        processingTime.TotalSeconds.ToString() + "{" +
                                                                                                        taskDownloadingTime.TotalSeconds.ToString() + "{"));

                // After this log, the pass spins without delay until the input message is gone;
                // otherwise the next pass would peek the same message and run the job again.
                Parser.logEntry("Processing ends at: " + DateTime.Now.ToString(), "Information");

                //wait until the input message is gone
                while (QueueHelper.PeekMessage(connectionString, "inputqueuedynamic", ref msg))
                {
                }
            }
        }

        /// <summary>
        /// Splits on '[' into base blob name, overlay blob name and operation. For example,
        /// "b1[o1[op" gives "b1", "o1" and "op". Fewer than three parts throws an index error, and
        /// extra parts are ignored.
        /// </summary>
        private void _readnames(CloudQueueMessage msg)
        {
            string[] message = msg.AsString.Split('[');
            baseLayer = message[0];
            overlayLayer = message[1];
            op = message[2];
        }

        private void _parseFiles(CloudQueueMessage msg)
        {
            DateTime fileParseStart = DateTime.Now;
            Parser curDoc1 = null;
            Parser curDoc2 = null;
            string s = RoleEnvironment.CurrentRoleInstance.Id;
            int index = 0;

            // Index is the number after the last '.' in the instance Id, or else after the last
            // '_'. For "X_IN_3", LastIndexOf('.') is -1, so the whole Id fails to parse and the
            // '_' branch yields 3; if neither parses, index is 0.
            if (!int.TryParse(s.Substring(s.LastIndexOf(".") + 1), out index))
            {
                int.TryParse(s.Substring(s.LastIndexOf("_") + 1), out index);
            }

            LocalResource localResource = RoleEnvironment.GetLocalResource("maps");
            string localPath = localResource.RootPath;
            _readnames(msg);
            // Local file names carry the index, so each instance writes to its own files.
            string baseFileName = Path.Combine(localPath, "base" + index);
            string overlayFileName = Path.Combine(localPath, "overlay" + index);
            BlobHelper blobHelper = new BlobHelper(connectionString);

            
            string toLog = "File Downloading starts at: " + DateTime.Now.ToString();
            Parser.logEntry(toLog, "Information");

            DateTime now = DateTime.Now;
            blobHelper.BlobStreamDownload("gpcfilesdynamic", baseLayer, baseFileName);
            blobHelper.BlobStreamDownload("gpcfilesdynamic", overlayLayer, overlayFileName);
            fileDownloadTime = fileDownloadTime.Add(DateTime.Now.Subtract(now));

            toLog = "File Downloading Ends at: " + DateTime.Now.ToString();
            Parser.logEntry(toLog, "Information");

            //Creating polygons out of parsed information 
            curDoc1 = new Parser(baseFileName);
            curDoc2 = new Parser(overlayFileName);


            numMessages = curDoc1.poly.Count;
            // The full, uncut base count is both kept in numMessages and posted to the blob count
            // queue.
            QueueHelper.PutMessageStatic(connectionString, "blobcountdynamic", new CloudQueueMessage(curDoc1.poly.Count.ToString()));

           //Range for polygons for worker

            try
            {
                int m = 0, n = 0;
                int instns = RoleEnvironment.CurrentRoleInstance.Role.Instances.Count();
                // Splits Count polygons into near-equal contiguous ranges, giving the first
                // `extra` instances one more polygon each. For example, 10 polygons on 3 instances
                // gives index 0 the range 0..3, index 1 the range 4..6 and index 2 the range 7..9.
                int extra = (curDoc1.poly.Count) % instns;

                m = index * (curDoc1.poly.Count / instns) + Math.Min(index, extra);
                n = (index + 1) * (curDoc1.poly.Count / instns) + Math.Min(index + 1, extra) - 1;

                // The tail after n is removed first so that m still points at the right element;
                // removing the head first would shift n.
                curDoc1.poly.RemoveRange(n + 1, curDoc1.poly.Count - n - 1);
                curDoc1.poly.RemoveRange(0, m);
            }
            catch (Exception e)
            {
                // If a RemoveRange call throws (for example, an index at or beyond the instance
                // count pushes n past the list), the error is logged and the list is used as it
                // stands.
                Parser.logEntry("Error finding Index - " + e.Message, "Information");
            }


            basePoly = curDoc1.poly;
            overlayPoly = curDoc2.poly;
            // The parsers drop their references, leaving the static lists as the only holders.
            curDoc1.poly = null;
            curDoc2.poly = null;
        }

        private void _createGraph()
        {
            // The overlay list is sorted in place before relationships are built. It is cleared
            // afterwards because later steps reach overlay polygons only through each base
            // polygon's overlayPolygons.
            ParallelSort.QuicksortParallel(overlayPoly, true);
            Parser.createRelationships(ref basePoly, ref overlayPoly);
            overlayPoly.Clear();
        }

        /// <summary>
        /// Task text is the base polygon string followed by each non-empty overlay polygon string
        /// prefixed with '['. For example, base B with overlays O1 and O2 gives "B[O1[O2".
        /// </summary>
        private void _writeTasks()
        {
            blobs = new List<string>();
            StringBuilder readText = new StringBuilder();

            foreach (Polygon poly in basePoly)
            {
                // Retries the whole task, rebuilding the text from scratch, until the upload
                // succeeds, with no retry limit.
                for (bool written = false; !written; )
                {
                    readText.Clear();
                    readText.Append(Parser.PolygonToString(poly));
                    try
                    {
                        foreach (Polygon opoly in poly.overlayPolygons)
                        {
                            string ovlyPoly = Parser.PolygonToString(opoly);
                            if (ovlyPoly.Length > 0)
                                readText.Append("[" + ovlyPoly);
                        }

                        string blobId = Guid.NewGuid().ToString();

                        DateTime now = DateTime.Now;
                        BlobHelper.PutBlobText(connectionString, "gpcoutput", blobId, readText.ToString());
                        taskUploadingTime = taskUploadingTime.Add(DateTime.Now - now);

                        // The task message is posted from a thread-pool thread, so the post may
                        // finish after _writeTasks returns, and a failure there does not trigger
                        // this retry.
                        ThreadPool.QueueUserWorkItem(new WaitCallback(putTaskMessage), blobId);
                        written = true;
                    }
                    catch (Exception e)
                    {
                        Parser.logEntry("Error processing " + e.Message, "Information");
                    }//blockwrite
                }
            }
        }

        // true if the task is done: processed here, or its blob already gone
        private bool _handleBlob(string blobid, DateTime timeToRead)
        {
            // Download, parse, clip, then delete the task blob. A parse or clip failure returns
            // false so the caller keeps the task message.
            BlobHelper bh = new BlobHelper(connectionString);

            DateTime now;
            string polyString = "";
            // get the blob.
            now = DateTime.Now;
            try
            {
                bh.GetBlob("gpcoutput", blobid, ref polyString);
            }
            catch (Exception e)
            {
                Parser.logEntry(e.Message + " :Error during GetBlob.");
                // A 404 means the blob no longer exists, so the task is treated as done; any
                // non-storage exception yields false.
                return (e as StorageException)?.RequestInformation.HttpStatusCode == 404;
            }
            taskDownloadingTime = taskDownloadingTime.Add(DateTime.Now - now);

            Polygon poly = new Polygon();

            try
            {
                poly = Parser.PolygonFromString(polyString);
            }
            catch (Exception e)
            {
                Parser.logEntry(e.Message + " :Error during Polygon From String - worker role. PolygonMsg = " + polyString);
                return false;
            }

            try
            {
                _processPolygon(poly, bh, blobid);
            }
            catch (Exception e)
            {
                Parser.logEntry(e.Message + " :Error during process Polygon.");
                return false;
            }
            // delete the blob.
            try
            { bh.DeleteBlob("gpcoutput", blobid); }
            catch (Exception e)
            {
                // A failed delete is only logged; the task still counts as done.
                Parser.logEntry(e.Message + " :Error during residue deletion.");
            }
            return true;
        }

        /// <summary>
        /// Clips the base polygon against each of its overlay polygons with the job's operation.
        /// Failed clips are skipped, and the joined results go to outputBlob.
        /// </summary>
        private void _processPolygon(Polygon polygon, BlobHelper blobObject, string blobID)
        {
            Polygon clippedPolygon = new Polygon();
            StringBuilder PolygonList = new StringBuilder();
            int opolyLen = 0;
            
            try
            {
                // If overlayPolygons is null, the count stays 0: nothing is clipped, but a "done"
                // message is still posted.
                opolyLen = polygon.overlayPolygons.Count;
            }
            catch (Exception e)
            {
                Parser.logEntry("Error in counting overlay polygon" + e.Message);
            }

            for (int j = 0; j < opolyLen; j++)
            {
                try
                {
                    // Op text must match a GpcOperation name exactly, or Enum.Parse throws.
                    clippedPolygon = polygon.Clip((GpcOperation)Enum.Parse(typeof(GpcOperation), op), polygon.overlayPolygons[j]);
                    // The result ID joins both source IDs. For example, base "12" with overlay
                    // "40" gives "12-40".
                    clippedPolygon.fID = polygon.fID + "-" + polygon.overlayPolygons[j].fID;
                    clippedPolygon.srsname = polygon.srsname;
                    clippedPolygon.srsDimension = polygon.srsDimension;
                }
                catch (Exception e)
                {
                    Parser.logEntry(e.Message + " :Error during GPC Clipping.");
                    continue;
                }

                // polygonwrite
                try
                {
                    PolygonList.Append(Parser.PolygonToString(clippedPolygon));
                }
                catch (Exception e)
                {
                    Parser.logEntry(e.Message + " Error after clipping" + clippedPolygon.fID);
                }
            }
            try
            {
                // Results build up in memory and are written as a block only once the next append
                // would reach 2,000,000 characters. Whatever is left in outputBlob at job end is
                // written by Run.
                if (outputBlob.Length + PolygonList.Length >= 2000000)
                {
                    // For example, 1,999,000 buffered characters plus 1,500 new ones reaches the
                    // limit: the 1,999,000 are written as a block and the buffer restarts with the
                    // 1,500.
                    string blockId = Guid.NewGuid().ToString();
                    BlobHelper.PutBlock(connectionString, "gpcfilesdynamic", "resultdynamic.xml",blockId, outputBlob.ToString());
                    outputBlob.Clear();
                    outputBlob.Append(PolygonList.ToString());
                }
                else
                {
                    outputBlob.Append(PolygonList.ToString());
                }
                // One "done" message per processed task; Run's loop compares the result queue's
                // approximate count against numMessages.
                ThreadPool.QueueUserWorkItem(new WaitCallback(putMessage), "done");
            }
            catch (Exception e)
            {
                Parser.logEntry(e.Message + " :Error during put block/message - " + e.InnerException);
                // Rethrown so _handleBlob returns false and the task message is not deleted.
                throw;
            }

        }

        private static void putMessage(object msg)
        {
            // Uses the static connection string, since this static callback cannot read instance
            // fields.
            QueueHelper.PutMessageStatic(connectionstring, "gpcresultdynamic", new CloudQueueMessage((string)msg));
        }

        private static void putTaskMessage(object msg)
        {
            QueueHelper.PutMessageStatic(connectionstring, "gpcworkersdynamic", new CloudQueueMessage((string)msg));
        }

        /// <summary>
        /// Setup named property with a managed configuration value that supports change notifications.
        /// </summary>
        /// <param name="configName"></param>
        /// <param name="configSetter"></param>
        private static void SetupConfigurationProperty(string configName, Func<string, bool> configSetter)
        {
            // Setup the named configuration property with 
            // the initial value from the configuration 
            // settings.
            configSetter(RoleEnvironment.GetConfigurationSettingValue(configName));

            // Handle a change event. This example just reads the new 
            // value and ignores the return value.
            RoleEnvironment.Changed +=
                (sender, arg) =>
                {
                    // Loop through all the changes to the configuration.
                    foreach (var change in arg.Changes)
                    {
                        
                        // Get the changed configuration setting if it's the one 
                        // we are looking for.

                        var settingChange =
                            change as RoleEnvironmentConfigurationSettingChange;
                        if (settingChange != null)
                        {
                            string value = RoleEnvironment.GetConfigurationSettingValue(
                                settingChange.ConfigurationSettingName);
                        }
                    }

                };
        }
    }
}
