/*
 * Downloads one file from the connected device in chunks and saves it to disk. Download resets the
 * shared static state and starts a 500 ms timer. Each tick re-sends the request for the current
 * offset if no request went out recently. Each reply passed to onReceive is checked against that
 * offset, appended to an in-memory buffer and answered with a request for the next chunk. When the
 * total size is reached the buffer is written to a file and onDownloadFinished fires, while a zero
 * file size or a write error ends in Fail; all state is static, so only one transfer runs at a
 * time.
 */
using System.IO;
using System.Timers;
using Newtonsoft.Json;

namespace TalroLix
{
    public static class FileTransfer
    {
        public delegate void MethodOnDownloadProgress(double percentage);
        public delegate void MethodOnDownloadFinished(string filename, string path);

        public delegate void MethodOnDownloadFailed();

        public static event MethodOnDownloadProgress? onDownloadProgress;
        public static event MethodOnDownloadFinished? onDownloadFinished;
        public static event MethodOnDownloadFailed? onDownloadFailed;

        private static System.Timers.Timer timer;

        private static bool active;

        private static string filename;
        private static string path;

        private static uint bytes_downloaded;

        private static double last_request_timestamp;

        private static double percentage;
        private static double prev_percentage;

        private static MemoryStream fileContent;

        /// <summary>
        /// Sends no request itself; the first request goes out on a later timer tick.
        /// </summary>
        public static void Download(string _filename, string _path)
        {
            filename = _filename;
            path = _path;

            bytes_downloaded = 0;
            percentage = 0;
            prev_percentage = 0;
           
            active = true;

            fileContent = new MemoryStream();
            fileContent.Seek(0, SeekOrigin.Begin);

            timer = new System.Timers.Timer(500);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!active)
            {
                return;
            }

            // Acts as a resend: if no reply has triggered a request within 500 by
            // Network.GetTimestamp, the same offset is asked for again.
            if (Network.GetTimestamp() - last_request_timestamp > 500)
            {
                SendFileRequest(filename, bytes_downloaded);
            }
        }


        public static void onReceive(byte[] data)
        {
            if(!active)
            {
                return;
            }

            const int header_size = 10;
            if (data == null || data.Length < header_size)
            {
                return;
            }

            // The 10-byte header is little-endian: 2 bytes payload length, 4 bytes offset of this
            // chunk, 4 bytes total file size. Example: header bytes 00 02 give a payload length of
            // 512.
            ushort buffer_size = (ushort)((data[0] << 0) + (data[1] << 8));
            uint buffer_offset = (uint)((data[2] << 0) + (data[3] << 8) + (data[4] << 16) + (data[5] << 24));
            uint file_size = (uint)((data[6] << 0) + (data[7] << 8) + (data[8] << 16) + (data[9] << 24));

            if (file_size == 0) // file not found
            {
                timer?.Stop();
                Fail();
                return;
            }

            // Only the chunk that starts exactly at the count of bytes already stored is accepted,
            // so chunks are appended in order with no gaps.
            if (buffer_offset != bytes_downloaded)
            {
                //ignore(repeated packet)
                return;
            }

            // The ulong sum keeps a large offset plus length from wrapping past the uint range and
            // slipping through the size check.
            if (buffer_size > data.Length - header_size || (ulong)bytes_downloaded + buffer_size > file_size)
            {
                //ignore(malformed packet)
                return;
            }

            bytes_downloaded += buffer_size;

            // Example: 512 of 2048 bytes gives 25. The event fires only when the value changes, so
            // a zero-length chunk raises nothing.
            percentage = ((double)bytes_downloaded / (double)file_size) * 100;
            if (prev_percentage != percentage)
            {
                // progress
                onDownloadProgress?.Invoke(percentage); 
                prev_percentage = percentage;
            }

            fileContent.Write(data, header_size, buffer_size);

            if (bytes_downloaded >= file_size)
            {
                // finish
                onFinished();
            }
            else
            {
                // continue
                SendFileRequest(filename, bytes_downloaded);
            }
        }

        private static void onFinished()
        {
            if(!active)
            {
                return;
            }

            timer?.Stop();

            // Only the name part of the requested path is kept, and FileMode.Create replaces any
            // file of that name in the target folder.
            string filename_only = System.IO.Path.GetFileName(filename);

            FileStream? fileStream = null;
            try
            {
                fileStream = new FileStream(System.IO.Path.Combine(path, filename_only), FileMode.Create, FileAccess.Write);
                fileStream.Seek(0, SeekOrigin.Begin);
                fileContent.WriteTo(fileStream);

                fileStream.Close();
            }
            catch
            {
                fileStream?.Dispose();
                fileContent?.Dispose();
                fileContent = null;
                Fail();
                return;
            }
            fileStream.Dispose();
            fileStream = null;
            fileContent?.Dispose();
            fileContent = null;

            onDownloadFinished?.Invoke(filename, path);

            // State is cleared after the handler runs, so onDownloadFinished still sees the
            // transfer as active.
            percentage = 0;
            prev_percentage = 0;
            last_request_timestamp = 0;
            bytes_downloaded = 0;
            filename = "";
            active = false;
        }

        /// <summary>
        /// Resets the transfer and reports it as failed. A throwing handler is ignored.
        /// </summary>
        private static void Fail()
        {
            percentage = 0;
            prev_percentage = 0;
            last_request_timestamp = 0;
            bytes_downloaded = 0;
            filename = "";
            active = false;

            try
            { 
                onDownloadFailed?.Invoke();
            } 
            catch { }
        }

        private static void SendFileRequest(string filename, uint offset)
        {
            last_request_timestamp = Network.GetTimestamp();
            // value2 carries the running byte count as a decimal string, and the file name is
            // JSON-escaped by JsonConvert.ToString.
            NetworkHelper.SendString("{\"cmd\":\"file\",\"param\":\"get\",\"value\":" + JsonConvert.ToString(filename) + ",\"value2\":\""+ bytes_downloaded.ToString() + "\"}");
        }
    }
}
