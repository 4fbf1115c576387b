/*
 * Starts and tracks one overlay job through Azure storage. The submit handler uploads both layer
 * files to the gpcfilesdynamic container, deletes the old result blob and queues one
 * inputqueuedynamic message that names the files and the operation. On each render, a waiting
 * input message means a job is under way, and the message counts on the result, blob count and
 * timing queues make up the status line. Once the job is finished, the page lists the timings,
 * clears all four queues and shows the button that downloads resultdynamic.xml.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.UI;
using GPC_Overlay;
using Microsoft.WindowsAzure.ServiceRuntime;
using Microsoft.WindowsAzure.Storage.Queue;

namespace GISWebRole
{
    public partial class _Default : Page
    {
        /// <summary>
        /// Zip pairs these labels in order with the '{'-separated numbers of each timing message
        /// and drops whatever has no partner.
        /// </summary>
        static readonly string[] timingNames = { "download", "parse", "graph", "task creation", "upload", "processing", "task download" };

        string connectionString = RoleEnvironment.GetConfigurationSettingValue("DataConnectionString");

        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // The selected text goes into the job message as the operation name.
                Operation.DataSource = Enum.GetNames(typeof(GpcOperation));
                Operation.DataBind();
            }
        }

        protected void Submit_Click(object sender, EventArgs e)
        {
            CloudQueueMessage message = null;
            if (!BaseFile.HasFile || !OverlayFile.HasFile)
                Message.Text = "Choose both a base layer and an overlay layer.";
            else if (QueueHelper.PeekMessage(connectionString, "inputqueuedynamic", ref message))
                Message.Text = "A job is running.";
            else
            {
                // Each blob is named after the uploaded file, so a file with the same name
                // overwrites the earlier upload.
                foreach (var file in new[] { BaseFile, OverlayFile })
                    BlobHelper.PutBlobText(connectionString, "gpcfilesdynamic", file.FileName, new StreamReader(file.FileContent).ReadToEnd());
                // Without this delete, the previous job's output would stay downloadable under the
                // same name.
                new BlobHelper(connectionString).DeleteBlob("gpcfilesdynamic", "resultdynamic.xml");
                // The message is base file, overlay file and operation joined by '[', e.g.
                // "base.gml[overlay.gml[Intersection".
                QueueHelper.PutMessageStatic(connectionString, "inputqueuedynamic", new CloudQueueMessage(BaseFile.FileName + "[" + OverlayFile.FileName + "[" + Operation.SelectedValue));
                Message.Text = "Job submitted.";
                Download.Visible = false;
            }
        }

        // After any submit; a finished job's queues are cleared for the next job.
        protected void Page_PreRender(object sender, EventArgs e)
        {
            CloudQueueMessage message = null;
            // With no input message there is no job, and the status text stays unchanged.
            if (!QueueHelper.PeekMessage(connectionString, "inputqueuedynamic", ref message))
                return;
            QueueHelper queues = new QueueHelper(connectionString);
            int done = 0, instances = 0, timings = 0, total = 0;
            queues.GetApproxMessageCount("gpcresultdynamic", ref done);
            queues.GetApproxMessageCount("blobcountdynamic", ref instances);
            queues.GetApproxMessageCount("timingqueuedynamic", ref timings);
            if (QueueHelper.PeekMessage(connectionString, "blobcountdynamic", ref message))
                total = int.Parse(message.AsString);
            Status.Text = done + " of " + total + " base polygons done.";
            // The job is finished when some instance has reported, results reach the announced
            // total and each instance has queued its timings; with total 3, done 3, instances 2
            // and timings 1 it still returns.
            if (instances == 0 || done < total || timings < instances)
                return;
            // Each timing message is taken off the queue, so the loop ends when the queue is
            // empty.
            for (int i = 1; queues.GetMessage("timingqueuedynamic", ref message); i++)
                Status.Text += "<br />Instance " + i + ": " + string.Join(", ", timingNames.Zip(message.AsString.Split('{'), (name, s) => name + " " + s + " s"));
            // Clearing inputqueuedynamic makes later renders return early and lets a new submit
            // through.
            foreach (string queue in new[] { "inputqueuedynamic", "gpcresultdynamic", "blobcountdynamic", "timingqueuedynamic" })
                queues.ClearQueue(queue);
            Download.Visible = true;
        }

        protected void Download_Click(object sender, EventArgs e)
        {
            string text = null;
            new BlobHelper(connectionString).GetBlob("gpcfilesdynamic", "resultdynamic.xml", ref text);
            Response.AddHeader("Content-Disposition", "attachment; filename=resultdynamic.xml");
            Response.Write(text);
            Response.End();
        }
    }
}
