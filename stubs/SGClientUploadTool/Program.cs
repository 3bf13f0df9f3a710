// Stand-in for the client's upload tool: sends the file named by the "UPLOAD_FILE" setting to the DVR's clip
// server (IClipStatus.PutFileChunk into the "files" area), where File Download then lists it.
using System;
using System.IO;
using SafeGuard.Server.Divis;
using SafeGuard.Utilities;
using SafeGuard.WCF.Utilities;
using VideoClipBuilder.Common;

namespace SGClientUploadTool
{
    /// <summary>
    /// Reads "UPLOAD_FILE" (a BookmarkDetails: ConnectionInformation.VideoClipServer, BuildParameters.OutputFilename
    /// = the local file, Notes = the file type hint) from the "WPFCLIENT" settings and uploads the file in chunks,
    /// showing progress on the console. Exit code 0 on success, 1 on failure.
    /// </summary>
    public static class Program
    {
        #region Constants

        private const string KEY_UPLOAD_FILE = "UPLOAD_FILE";
        private const string AREA = "files";
        private const int CHUNK_SIZE = 128000;

        #endregion

        public static int Main(string[] args)
        {
            ConfigurationStorage storage = new ConfigurationStorage();
            storage.ApplicationName = "WPFCLIENT";
            BookmarkDetails upload = storage.Get(KEY_UPLOAD_FILE) as BookmarkDetails;
            if (upload == null || string.IsNullOrEmpty(upload.BuildParameters.OutputFilename) || upload.ConnectionInformation == null)
            {
                Console.WriteLine("Nothing to upload: no \"" + KEY_UPLOAD_FILE + "\" setting.");
                return 1;
            }

            string file = upload.BuildParameters.OutputFilename;
            if (!File.Exists(file))
            {
                Console.WriteLine("File not found: " + file);
                return 1;
            }

            // The clip server beside the DVR.
            DivisHighLevelAPI.ConnectionParameters cp = upload.ConnectionInformation;
            WCFClientHelper<IClipStatus> client = new WCFClientHelper<IClipStatus>();
            client.IPAddress = cp.VideoClipServer.IPAddress;
            client.Port = cp.VideoClipServer.Port;
            client.ServiceName = cp.VideoClipServer.ServiceName;

            // The stand-in keeps every upload, whatever its type hint, under its own name in "files".
            string name = Path.GetFileName(file);
            Console.WriteLine("Uploading " + file + " (" + upload.Notes + ") to " + client.IPAddress + ":" + client.Port + " as " + AREA + "/" + name);
            if (!client.IsConnected())
            {
                Console.WriteLine("Cannot connect: " + client.ErrorMessage);
                return 1;
            }

            bool ok = true;
            try
            {
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    long total = fs.Length;
                    long offset = 0;
                    byte[] buffer = new byte[CHUNK_SIZE];
                    do
                    {
                        int read = fs.Read(buffer, 0, buffer.Length);
                        byte[] chunk = new byte[Math.Max(0, read)];
                        Array.Copy(buffer, chunk, chunk.Length);
                        ok = client.TheService.PutFileChunk(AREA, name, offset, chunk);
                        offset += chunk.Length;
                        Console.Write("\r" + (total == 0 ? 100 : offset * 100 / total) + "% (" + offset + " of " + total + " bytes)   ");
                    }
                    while (ok && offset < total);
                    Console.WriteLine();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine();
                Console.WriteLine("Upload error: " + e.Message);
                ok = false;
            }
            client.Close();

            Console.WriteLine(ok ? "Upload complete." : "Upload failed.");
            return ok ? 0 : 1;
        }
    }
}
