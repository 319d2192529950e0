/*
 * Runs a polling worker that takes wire messages off the shared xClientDS inbound queue, handles
 * each one by its runtime type, and answers the sending client with an xwmStatusReport over the
 * ServerSocket. Attachments are written under the common application data lfs folder. Web portal
 * reports are saved there as PDFs and then announced to the web portal, and add/update messages
 * are only forwarded to the portal. Each handler first resolves the sender through xClientDS and
 * turns its failures into an ApiResult, so the loop builds its reply from that result. The
 * caller's exit event and the PersistentDataLoaded flag gate each pass.
 */
using MappingWpXlab;
using MySqlConnector;
using Serilog;
using WebPortal.Services;
using xLab.Common;
using xLab.Requisition;
using xEngine.Connector.ServerSocket;
using xEngine.Framework;
using xLab.Types;
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace LORVOLIX
{
    public class ThreadHandlerXwm
    {
        private Logger m_log;
        private ServerSocket m_connector;

        /// <summary>
        /// Milliseconds the loop waits on the exit event each pass. It doubles as the pause between
        /// messages, so with the default 500 at most about two messages a second are taken from the
        /// queue.
        /// </summary>
        private int TimeOut { get; set; }

        public ThreadHandlerXwm(Logger log_, ServerSocket cn_, int timeout_ = 500)
        {
            TimeOut = timeout_;
            m_log = log_;
            m_connector = cn_;
        }

        /// <summary>
        /// Blocks its calling thread until exitEvent_ is set, handling at most one queued message
        /// per pass. Each pass waits on the exit event, then on PersistentDataLoaded, then
        /// synchronously on the handler's task.
        /// </summary>
        public void _XwmHandler(ManualResetEvent exitEvent_)
        {
            while (true)
            {
                // A signal ends the loop, and a timeout means no exit was asked for, so the pass
                // goes on. A message still queued when exit is signalled is left on the queue.
                if (exitEvent_.WaitOne(TimeOut) == true)
                {
                    break;
                }

                // Blocks up to two minutes until persistent data is flagged as loaded. On a
                // timeout it only logs through the static Log and still goes on to handle a queued
                // message.
                if (!ProgramStartup.PersistentDataLoaded.WaitOne(TimeSpan.FromMinutes(2)))
                {
                    Log.Error("Failed to load persistent data");
                }

                // Only one message is taken per pass, so a backlog drains at one message per
                // TimeOut interval plus handling time.
                if (xClientDS.m_wireMsgInQue.isEmpty == false)
                {
                    var wireMsgIn = xClientDS.m_wireMsgInQue.Next();
                    // The dynamic cast makes C# pick the HandleWireMessage overload from the
                    // message's runtime type: xwmAttachment, xwmWebPortalReport or
                    // xwmWebPortalAddUpdate. A type that matches none of them makes the runtime
                    // binder throw here, and nothing in this loop catches it. The task is waited
                    // on synchronously, so one message, including any web portal post, is fully
                    // handled before the next pass.
                    var result = (ApiResult)HandleWireMessage((dynamic)wireMsgIn.xwm, wireMsgIn.m_clientGuid).ConfigureAwait(false).GetAwaiter().GetResult();
                    // Both branches send the same report shape and differ only in status and error
                    // codes. On success StatusMessage carries result.Error, which holds the saved
                    // directory for an attachment, an empty string when there was nothing to
                    // report, and null after a successful portal post.
                    if (result.Success == true)
                    {
                        var status2Client = new xwmStatusReport();

                        status2Client.MessageUid = Guid.NewGuid();
                        status2Client.SendingEntityUidType = kvKey.ENT_SERv;
                        // A new Guid is generated for the sending entity on every reply, so it
                        // does not identify this server across messages.
                        status2Client.SendingEntityUid = Guid.NewGuid();

                        status2Client.RecipientEntityUidType = kvKey.ENT_CNCT;
                        // The reply is addressed to the connection the message came in on, and the
                        // same Guid is used for the write below.
                        status2Client.RecipientEntityUid = wireMsgIn.m_clientGuid;

                        status2Client.StatusCode = kvStatusCode.STC_XWM_ACCPT;
                        status2Client.ErrorCode = kvErrorCode.NONE;
                        status2Client.StatusMessage = result.Error;

                        byte[] arrBuf = status2Client.Serialize();

                        PacketBuffer buf2Client = new PacketBuffer(arrBuf, arrBuf.Length, false);
                        m_connector.AsyncWrite(wireMsgIn.m_clientGuid, Guid.NewGuid(), buf2Client);
                    }
                    else
                    {
                        var status2Client = new xwmStatusReport();

                        status2Client.MessageUid = Guid.NewGuid();
                        status2Client.SendingEntityUidType = kvKey.ENT_SERv;
                        status2Client.SendingEntityUid = Guid.NewGuid();

                        status2Client.RecipientEntityUidType = kvKey.ENT_CNCT;
                        status2Client.RecipientEntityUid = wireMsgIn.m_clientGuid;

                        // Every failure reports the same STC_XWM_ERR and XWEM_Validity pair,
                        // whether it is a rejected path, an unknown client, a file error or a
                        // failed portal post. Only StatusMessage tells them apart.
                        status2Client.StatusCode = kvStatusCode.STC_XWM_ERR;
                        status2Client.ErrorCode = kvErrorCode.XWEM_Validity;
                        status2Client.StatusMessage = result.Error;

                        byte[] arrBuf = status2Client.Serialize();

                        PacketBuffer buf2Client = new PacketBuffer(arrBuf, arrBuf.Length, false);
                        m_connector.AsyncWrite(wireMsgIn.m_clientGuid, Guid.NewGuid(), buf2Client);
                    }        
                }
            }
        }

        /// <summary>
        /// Tells whether path resolves to folder itself or to something below it. Path.GetFullPath
        /// makes both absolute and collapses '..' segments, and folder gets exactly one trailing
        /// separator so that a sibling with a longer name does not match. Example: folder C:\d\lfs
        /// becomes C:\d\lfs\. C:\d\lfs\a\b matches, C:\d\lfsx\b does not, C:\d\lfs\..\etc resolves
        /// to C:\d\etc and does not, and C:\d\lfs matches through the second test. Case is ignored.
        /// </summary>
        private static bool IsWithinFolder(string folder, string path)
        {
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase)
                || string.Equals(fullPath + Path.DirectorySeparatorChar, fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes an attachment's bytes to a file under the lfs root and reports the directory
        /// used. The path is built from the message's Directory, FileKey, FileName and
        /// FileExtension. It is checked twice before anything touches the disk: the directory must
        /// stay under lfsRoot, and the file must stay in that directory.
        /// </summary>
        private async Task<ApiResult> HandleWireMessage(xwmAttachment xwm_, Guid client)
        {
            try
            {
                // A connection Guid unknown to xClientDS gets a 'No Valid Client' failure, and
                // nothing is written.
                var cl = xClientDS.GetClientInfoByResource(client);

                if (cl != null)
                {
                    Console.WriteLine("Processing xwmAttachment");
                    m_log.Debug4($"Processing xwmAttachment");

                    string lfsRoot = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "accelerator", "lfs");
                    // If xwm_.Directory is a rooted path, Path.Combine discards lfsRoot, so it is
                    // the containment check below, not this join, that keeps the result under
                    // lfsRoot.
                    string baseDirectory = System.IO.Path.Combine(lfsRoot, xwm_.Directory);
                    string directory = UniformFileNameHash.StablePathFrom(baseDirectory, xwm_.FileKey);

                    // FileName and FileExtension are joined with no separator, so the extension
                    // must carry its own dot, as in 'scan' plus '.pdf' giving 'scan.pdf'.
                    string filename = Path.Combine(directory, xwm_.FileName + xwm_.FileExtension);

                    // The second test catches a FileName with separators or '..' that would leave
                    // the directory; for example '..\x' resolves one level above it.
                    if (!IsWithinFolder(lfsRoot, directory) || !IsWithinFolder(directory, filename))
                    {
                        Console.WriteLine("Rejected attachment path for " + xwm_.FileKey + ": " + filename);
                        m_log.Error($"Rejected attachment path for " + xwm_.FileKey + ": " + filename);
                        return new ApiResult() { Success = false, Error = "Invalid attachment path" };
                    }

                    // Creates every missing level of the path and does nothing if the directory
                    // already exists. The file open below needs the directory to be there.
                    Directory.CreateDirectory(directory);

                    try
                    {
                        Console.WriteLine("Saving Attachment for " + xwm_.FileKey + " to " + directory);
                        m_log.Debug4($"Saving Attachment for " + xwm_.FileKey + " to " + directory);

                        // FileMode.Create replaces any existing file of the same name, so a resend
                        // with the same keys overwrites the earlier bytes. A null BinaryBlob
                        // throws here, and the inner catch returns it as a failure.
                        using (FileStream SourceStream = File.Open(filename, FileMode.Create))
                        {
                            SourceStream.Seek(0, System.IO.SeekOrigin.Begin);
                            await SourceStream.WriteAsync(xwm_.BinaryBlob, 0, xwm_.BinaryBlob.Length);
                        }
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine("Exception caught while saving " + filename + " " + e.Message);
                        m_log.Error($"Exception caught while saving " + filename + " " + e.Message + $" StackTrace: {e.StackTrace}");
                        return new ApiResult() { Success = false, Error = e.Message ?? "" };
                    }

                    // On success Error carries the directory, which the loop passes back to the
                    // client as the status message.
                    return new ApiResult() { Success = true, Error = directory };
                }
                else
                {
                    Console.WriteLine("Received an xwm for a non-existing client: UID = " + client.ToString());
                    m_log.Error($"Received an xwm for a non-existing client: UID = " + client.ToString());
                    return new ApiResult() { Success = false, Error = $"No Valid Client" };
                }

            }
            catch (Exception e)
            {
                // Reached by failures outside the write, such as those from the client lookup,
                // path resolution or directory creation.
                Console.WriteLine($"Exception caught xwmAttachment " + e.Message);
                m_log.Error($"Exception caught xwmAttachment " + e.Message + $" StackTrace: {e.StackTrace}");
                return new ApiResult() { Success = false, Error = e.Message };
            }
        }

        /// <summary>
        /// Saves a web portal report as &lt;Accno&gt;.pdf under the wppr folder, then asks the
        /// portal at xwm_.Url to refresh the patient through patient/refresh with a 30 second
        /// timeout. Once the file is saved, the returned ApiResult is the portal call's own result,
        /// so a failed post fails the whole message even though the PDF stays on disk.
        /// </summary>
        private async Task<ApiResult> HandleWireMessage(xwmWebPortalReport xwm_, Guid client)
        {
            try
            {

                // This check comes before the client lookup. A sample without reportable tests is
                // acknowledged as a success with an empty message, and nothing is written or
                // posted, even for an unknown client.
                var hasReportableTests = SampleModel.HasReportableTests(xwm_.Sid);
                if (hasReportableTests == false)
                {                
                    return new ApiResult() { Success = true, Error = string.Empty };
                }

                var cl = xClientDS.GetClientInfoByResource(client);
                if (cl != null)
                {
                    Console.WriteLine("Processing xwmWepPortalReport");
                    m_log.Debug4($"Processing xwmWepPortalReport");

                    string baseDirectory = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "accelerator", "lfs", "wppr");
                    string directory = UniformFileNameHash.StablePathFrom(baseDirectory, xwm_.Accno);
                    string pdfPath = Path.Combine(directory, xwm_.Accno + ".pdf");

                    // Accno is used both for the directory key and for the file name, so
                    // separators or '..' in it are caught by these two tests.
                    if (!IsWithinFolder(baseDirectory, directory) || !IsWithinFolder(directory, pdfPath))
                    {
                        Console.WriteLine("Rejected report path for " + xwm_.Accno);
                        m_log.Error($"Rejected report path for " + xwm_.Accno);
                        return new ApiResult() { Success = false, Error = "Invalid report path" };
                    }

                     Directory.CreateDirectory(directory);

                    try
                    {
                        Console.WriteLine("Saving Report for " + xwm_.Accno + " to " + directory);
                        m_log.Debug4($"Saving Report for " + xwm_.Accno + " to " + directory);

                        // File.WriteAllBytes replaces any existing file, so a later report for the
                        // same Accno overwrites the earlier PDF.
                        File.WriteAllBytes(pdfPath, xwm_.BinaryBlob);
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine("Exception caught while saving PDF to file: {0}", e.Message);
                        m_log.Error($"Exception caught while saving PDF to file: " + e.Message + $" StackTrace: {e.StackTrace}");
                        return new ApiResult() { Success = false, Error = e.Message };
                    }

             
                    // The anonymous object's property names become the JSON field names sent to
                    // the portal, so renaming one changes the request body. Creds is forwarded as
                    // received.
                    var data = new
                    {
                        ClientId = xwm_.ClientId,
                        PatientMrn = xwm_.Mrn,
                        VisitId = xwm_.VisitId,
                        Accno = xwm_.Accno,
                        SampleId = xwm_.Sid,
                        Creds = xwm_.Creds
                    };

                    Console.WriteLine("Posting Report to Web Portal");
                    m_log.Debug4($"Posting Report to Web Portal");

                    // The post runs only after the PDF is on disk. On failure, result.Error is in
                    // the 'code|text' form built by WebApiClient.
                    var result = await WebApiClient.SendClientResults(data, xwm_.Url, "patient/refresh", TimeSpan.FromSeconds(30));

                    if (result.Success == true)
                    {
                        Console.WriteLine("Posting Report Successful");
                        m_log.Debug4($"Posting Report Successful for Sample: " + data.Accno);
                        
                    }
                    else
                    {
                        m_log.Error($"Posting Report to " + xwm_.Url + " For Sample: " + data.Accno +  " Failed: " + result.Error);
                        Console.WriteLine("Posting Report to " + xwm_.Url + " Failed: " + result.Error);
                    }

                    return result;
                }
                else
                {
                    Console.WriteLine("Received an xwm for a non-existing client: UID = " + client.ToString());
                    m_log.Error($"Received an xwm for a non-existing client: UID = " + client.ToString());
                    return new ApiResult() { Success = false, Error = $"No Valid Client" };
                }
            }
            catch (System.Exception e)
            {
                m_log.Error($"Exception xwmWebPortalReport " + e.Message + $" StackTrace: {e.StackTrace}");
                return new ApiResult() { Success = false, Error = e.Message };
            }
        }

        /// <summary>
        /// Forwards a patient add/update to the web portal's patient/addupdate endpoint with a five
        /// minute timeout and writes nothing to disk. It sends the same fields as the report
        /// handler and returns the portal result unchanged, so the client sees success only if the
        /// post succeeded. Because the loop waits on this call, a slow portal can hold up every
        /// queued message for up to five minutes.
        /// </summary>
        private async Task<ApiResult> HandleWireMessage(xwmWebPortalAddUpdate xwm_, Guid client)
        {
            try
            {
                var cl = xClientDS.GetClientInfoByResource(client);

                if (cl != null)
                {
                    Console.WriteLine("Processing xwmWebPortalAddUpdate");
                    m_log.Debug4($"Processing xwmWebPortalAddUpdate");

                    var data = new
                    {
                        ClientId = xwm_.ClientId,
                        PatientMrn = xwm_.Mrn,
                        VisitId = xwm_.VisitId,
                        Accno = xwm_.Accno,
                        SampleId = xwm_.Sid,
                        Creds = xwm_.Creds
                    };


                    Console.WriteLine("Posting Report to Web Portal");
                    m_log.Debug4($"Posting Report to Web Portal");

                    var result = await WebApiClient.SendClientResults(data, xwm_.Url, "patient/addupdate", TimeSpan.FromMinutes(5));

                    if (result.Success == true)
                    {
                        Console.WriteLine("Insert/Update Successful");
                        m_log.Debug4($"Insert/Update Successful for Sample: " + data.Accno);

                    }
                    else
                    {
                        m_log.Error($"Insert/Update to " + xwm_.Url + " For Patient: " + data.PatientMrn + " Failed: " + result.Error);
                        Console.WriteLine("Insert/Update to " + xwm_.Url + " Failed: " + result.Error);
                    }

                    return result;
                }
                else
                {
                    Console.WriteLine("Received an xwm for a non-existing client: UID = " + client.ToString());
                    m_log.Error($"Received an xwm for a non-existing client: UID = " + client.ToString());
                    return new ApiResult() { Success = false, Error = $"No Valid Client" };
                }
            }
            catch (System.Exception e)
            {
                m_log.Error($"Exception xwmWebPortalAddUpdate " + e.Message + $" StackTrace: {e.StackTrace}");
                return new ApiResult() { Success = false, Error = e.Message };
            }
        }
    }
}
