/*
 * End-to-end tests against Azurite. One runs the worker role through the stub host on a small job
 * and checks the result blob. One checks that concurrent PutBlock calls all land, and one that a
 * second DeleteMessage of the same message is ignored. Test parallelism is off because the tests
 * share queues and the gpcfilesdynamic container.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Clipper2Lib;
using GPC_Overlay;
using GPC_Overlay.Tests;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.Storage.Queue;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GISWorkerRole.Tests
{
    // Needs Azurite on 127.0.0.1.
    public class WorkerRoleTests
    {
        const string storage = "UseDevelopmentStorage=true";

        static string Layer(params Polygon[] polygons)
        {
            return "<layer>" + string.Concat(polygons.Select(Parser.PolygonToString)) + "</layer>";
        }

        [Fact]
        public void TwoInstancesWriteTheClippedPairsToResultdynamic()
        {
            QueueHelper status = new QueueHelper(storage);
            int done = 0, timings = 0;
            string[] queues = { "inputqueuedynamic", "gpcworkersdynamic", "gpcresultdynamic", "blobcountdynamic", "timingqueuedynamic" };
            // Clearing first removes an earlier run's leftovers, such as a job message that would
            // be picked up in place of this one.
            foreach (string name in queues)
                status.ClearQueue(name);
            BlobHelper.PutBlobText(storage, "gpcfilesdynamic", "resultdynamic.xml", "");
            // b0 meets o0 in x 5..10, y 5..10 and b1 in x 20..25, y 5..10, area 25 each; b2 and o1
            // meet nothing.
            BlobHelper.PutBlobText(storage, "gpcfilesdynamic", "base.gml", Layer(Layers.Square("b0", 0, 0, 10, 10), Layers.Square("b1", 20, 0, 30, 10), Layers.Square("b2", 40, 0, 50, 10)));
            BlobHelper.PutBlobText(storage, "gpcfilesdynamic", "overlay.gml", Layer(Layers.Square("o0", 5, 5, 25, 15), Layers.Square("o1", 60, 0, 70, 10)));
            QueueHelper.PutMessageStatic(storage, "inputqueuedynamic", new CloudQueueMessage("base.gml[overlay.gml[Intersection"));

            // xunit runs a shadow copy of the tests.
            string roleHost = new System.Uri(typeof(RoleEntryPoint).Assembly.CodeBase).LocalPath;
            // Starts the host with this process's runtime and the stub assembly's path, naming the
            // role as RoleHost's arguments expect.
            Process host = Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "\"" + roleHost + "\" GISWorkerRole")
            { UseShellExecute = false, RedirectStandardOutput = true });
            host.BeginOutputReadLine();
            // Waits up to 120 × 0.5 s = 60 s for one result message per base polygon and timing
            // messages from two instances.
            for (int i = 0; i < 120 && (done < 3 || timings < 2); i++)
            {
                Thread.Sleep(500);
                status.GetApproxMessageCount("gpcresultdynamic", ref done);
                status.GetApproxMessageCount("timingqueuedynamic", ref timings);
            }
            foreach (string name in queues)
                status.ClearQueue(name);
            // Killing the host ends the instances' redirected input, and RoleHost then exits each
            // of them.
            host.Kill();

            string result = "", file = Path.GetTempFileName();
            new BlobHelper(storage).GetBlob("gpcfilesdynamic", "resultdynamic.xml", ref result);
            // The result is a run of featureMember fragments, so it is wrapped in one root element
            // before parsing.
            File.WriteAllText(file, "<result>" + result + "</result>");
            var clipped = new Parser(file).poly.OrderBy(p => p.fID).ToList();
            // Result ids join base and overlay ids with '-'; pairs with no overlap leave no
            // polygon.
            Assert.Equal(new[] { "b0-o0", "b1-o0" }, clipped.Select(p => p.fID));
            Assert.All(clipped, p => Assert.Equal(25, Clipper.Area(p.Rings), 6));
        }

        [Fact]
        public void PutBlockKeepsEveryBlockOfWritersThatCommitAtOnce()
        {
            // Starting from an empty blob means the text holds only this run's blocks.
            BlobHelper.PutBlobText(storage, "gpcfilesdynamic", "blocks", "");

            Enumerable.Range(0, 8).AsParallel().WithDegreeOfParallelism(8).ForAll(i =>
                BlobHelper.PutBlock(storage, "gpcfilesdynamic", "blocks", System.Guid.NewGuid().ToString(), i + ";"));

            string text = "";
            new BlobHelper(storage).GetBlob("gpcfilesdynamic", "blocks", ref text);
            // Each number 0..7 appears once, so no writer's block is lost or doubled by the
            // retries.
            Assert.Equal(Enumerable.Range(0, 8), text.TrimEnd(';').Split(';').Select(int.Parse).OrderBy(i => i));
        }

        [Fact]
        public void DeleteMessageOfAMessageNoLongerThereDoesNotThrow()
        {
            QueueHelper queues = new QueueHelper(storage);
            QueueHelper.PutMessageStatic(storage, "deletes", new CloudQueueMessage("task"));
            CloudQueueMessage message = null;
            queues.GetMessage("deletes", ref message);

            queues.DeleteMessage("deletes", message);
            // The second delete meets MessageNotFound, which DeleteMessage ignores.
            queues.DeleteMessage("deletes", message);
        }
    }
}
