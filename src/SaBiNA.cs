/*
 * Uploads spectrum files to a prediction server over HTTP, asks the server to run a prediction,
 * fetches the newest result block and prints selected entry attributes; it also fetches instrument
 * models and sends accuracy values. Every step shares the static fields: the async methods set
 * status, running, time and errormessage, and the BackgroundWorker loops poll these once a second
 * and start the next step from the status text. A prediction run therefore needs UploadSpectra to
 * be started first, and BackgroundPrediction then drives Predict, readResults and Display in that
 * order. Server replies carry a URL-safe base64 block that Base64Decode and Decompress turn back
 * into XML text.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace SaBiNA
{
    public class SaBiNA
    {
        /// <summary>
        /// Posts the file named in filename as multipart form data and, on success, leaves status
        /// at "uploaded spectra: ...". That status with running false is what makes the
        /// BackgroundPrediction handler start Predict.
        /// </summary>
        public static async Task UploadSpectra()
        {
            try
            {
                // The shared state is reset first so that a value left over from an earlier run
                // cannot steer the polling handlers.
                errormessage = "";
                pc = "";
                time = 0;
                running = false;
                // With an empty network name nothing is sent and status stays unchanged.
                if (network != "")
                {
                    using (HttpClient client = new HttpClient())
                    {
                        client.BaseAddress = new Uri(server);
                        status = "uploading spectra: " + filename;
                        // The extension test is case-insensitive. Any other extension sends
                        // nothing and leaves running false under an "uploading spectra" status, so
                        // no handler branch matches and the worker only times out.
                        if (filename.ToLower().EndsWith(".nir") || filename.ToLower().EndsWith(".spc") || filename.ToLower().EndsWith(".spectra"))
                        {
                            running = true;
                            // Backslashes become slashes so that LastIndexOf("/") finds the last
                            // separator in Windows paths too. With no separator it returns -1, and
                            // +1 selects the whole name.
                            string flna = filename.Replace("\\", "/");
                            MultipartFormDataContent mpc = new MultipartFormDataContent();
                            mpc.Add(new ByteArrayContent(File.ReadAllBytes(filename)), "\"File\"", "\"" + flna.Substring(flna.LastIndexOf("/") + 1).Replace(" ", "_") + "\"");
                            // pc is the first two characters of the bare file name, and
                            // readResults later sends it as the product code. For example,
                            // "C:\data\AB spectrum.nir" gives filesent "AB_spectrum.nir" and pc
                            // "AB". A name shorter than two characters throws here and ends in
                            // "upload error".
                            pc = flna.Substring(flna.LastIndexOf("/") + 1, 2);
                            filesent = flna.Substring(flna.LastIndexOf("/") + 1).Replace(" ", "_");
                            string mess = @"/unet/UnetServlet?n=" + network + @"&v=2.0.0&p=PASSWORD_PLACEHOLDER&job=uploadspectrafile";
                            Console.WriteLine(mess);
                            HttpResponseMessage result = await client.PostAsync(mess, mpc);
                            string resultContent = await result.Content.ReadAsStringAsync();
                            Console.WriteLine("1 " + resultContent);
                            // The thread blocks for 200 ms before the status is switched to the
                            // uploaded state.
                            Thread.Sleep(200);
                            status = "uploaded spectra: " + filename + " to network " + network;
                            running = false;
                            Console.WriteLine("2");
                        }
                    }
                }
            }
            catch (Exception)
            {
                errormessage = "upload error";
                running = false;
            }
        }

        /// <summary>
        /// This is called from the ProgressChanged handler. It clears read so that Display cannot
        /// parse results from an earlier run, then starts the request without awaiting it.
        /// </summary>
        private static void Predict()
        {
            read = "";
            Task.Run(() => PredictAsync());
        }

        /// <summary>
        /// Asks the server to predict on the file last uploaded (filesent, URL-escaped). The reply
        /// body is read and discarded; only the status change to "predicted spectra" matters,
        /// because it lets the handler call readResults.
        /// </summary>
        private static async Task PredictAsync()
        {
            try
            {
                // Resetting time gives the prediction a fresh 25-tick window in
                // BackgroundPrediction.
                time = 0;
                using (HttpClient client = new HttpClient())
                {
                    running = true;
                    client.BaseAddress = new Uri(server);
                    MultipartFormDataContent mpc = new MultipartFormDataContent();
                    status = "predicting spectra";
                    string mess = @"/unet/UnetServlet?n=" + network + @"&v=2.0.0&p=PASSWORD_PLACEHOLDER&job=runPrediction" + "&filename=" + Uri.EscapeDataString(filesent);
                    Console.WriteLine(mess);
                    HttpResponseMessage result = await client.PostAsync(mess, mpc);
                    await result.Content.ReadAsStringAsync();
                    status = "predicted spectra";
                    running = false;
                }
            }
            catch (Exception)
            {
                errormessage = "prediction error";
            }
        }
        private static void readResults()
        {
            read = "";
            Task.Run(() => ReadResultsAsync());
        }
        /// <summary>
        /// Requests one product entry (limit=1) dated from today, for product code pc and
        /// instrument sn. The decoded text is stored in read, and status is set to "results
        /// available", which makes the handler call Display.
        /// </summary>
        private static async Task ReadResultsAsync()
        {
            try
            {
                DateTime dt = DateTime.Now;
                time = 0;
                using (HttpClient client = new HttpClient())
                {
                    running = true;
                    status = "retrieving results";
                    client.BaseAddress = new Uri(server);
                    MultipartFormDataContent mpc = new MultipartFormDataContent();
                    // The date is formatted as yyyy-MM-dd, for example 2-digit month and day, so
                    // the query always has a fixed-width date.
                    string mess = @"/unet/UnetServlet?n="+network+@"&v=2.0.0&p=PASSWORD_PLACEHOLDER&job=getproductentries&fromdate=" + string.Format("{0:yyyy-MM-dd}", dt) + "&code=" + pc + "&ignore=true" + "&selInst=" + sn + "&limit=1&ss=";
                    Console.WriteLine(mess);
                    HttpResponseMessage result = await client.PostAsync(mess, mpc);
                    string resultContent = await result.Content.ReadAsStringAsync();
                    // The payload lies between "<block>" and "</block>". The 7 added to start is
                    // the length of "<block>", so only the inner text is taken. If either tag is
                    // missing, Substring throws and the catch sets the error message.
                    int start = resultContent.IndexOf("<block>");
                    string block = resultContent.Substring(start + 7, resultContent.IndexOf("</block>") - start - 7);
                    // The block uses the URL-safe base64 alphabet, so '-' and '_' are mapped back
                    // to '+' and '/' before decoding.
                    string base64 = block.Replace('-', '+').Replace('_', '/');
                    byte[] compressed = Base64Decode(base64);
                    byte[] decompressed = Decompress(compressed);
                    // Decompress also returns null when Base64Decode returned null, because
                    // zlib.Length then throws inside its try. A bad encoding and a bad compressed
                    // stream therefore end in the same error message.
                    if (decompressed != null)
                    {
                        read = Encoding.ASCII.GetString(decompressed);
                        status = "results available";
                    }
                    else
                        errormessage = "read results error";
                    running = false;
                }
            }
            catch (Exception)
            {
                errormessage = "read results error";
            }
        }


        /// <summary>
        /// Parses read as XML. It stops with "no data found" if a unet root holds a non-empty
        /// errors element. Otherwise it reads the counts from the getproductentries element and
        /// writes selected entry attributes to the console.
        /// </summary>
        static private void Display()
        {
            time = 0;
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(read);
            for (int k = 0; k < doc.ChildNodes.Count; k++)
            {
                if (doc.ChildNodes[k].Name == "unet")
                {
                    for (int y = 0; y < doc.ChildNodes[k].ChildNodes.Count; y++)
                    {
                        if (doc.ChildNodes[k].ChildNodes[y].Name == "errors")
                        {
                            // The error text is the value of the first grandchild node of errors,
                            // typically its text node.
                            if ((doc.ChildNodes[k].ChildNodes[y].FirstChild != null) && (doc.ChildNodes[k].ChildNodes[y].FirstChild.FirstChild.Value.Length > 0))
                            {
                                status = "no data found";
                                return;
                            }
                        }
                    }
                }
            }
            // The first attribute value of getproductentries (n) limits the attribute index j, and
            // the second (m) limits the entry index i. Both are parsed as Int16.
            string name = doc.GetElementsByTagName("getproductentries")[0].Attributes[0].Name;
            string s = doc.GetElementsByTagName("getproductentries")[0].Attributes[0].Value;
            string ss = doc.GetElementsByTagName("getproductentries")[0].Attributes[1].Value;
            short n = Int16.Parse(s);
            short m = Int16.Parse(ss);
            if (m == 0) status = "no data found";
            else
                status = "Done";
            // At most 7 entries and 25 attributes per entry are visited. Indexes 0 to 5, 8 and 9
            // are skipped. For example, with m = 3 and n = 12, entries 0 to 2 print attributes 6,
            // 7, 10 and 11.
            for (int i = 0; i < Math.Min((int)m, 7); i++)
            {
                for (int j = 0; j < Math.Min((int)n, 25); j++)
                {
                    switch (j)
                    {
                        case 0: break;
                        case 1: break;
                        case 2: break;
                        case 3: break;
                        case 4: break;
                        case 5: break;
                        case 8: break;
                        case 9: break;
                        default:
                            name = doc.GetElementsByTagName("entry")[i].Attributes[j].Name;
                            s = doc.GetElementsByTagName("entry")[i].Attributes[j].Value;
                            Console.WriteLine(name + " " + s);
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// Runs a one-second tick loop on the worker. Each tick raises ProgressChanged, which
        /// inspects running and status and starts the next prediction step. The loop ends once time
        /// reaches 25: either ticks have built up with no progress, or "Done" set time to 100.
        /// </summary>
        public static void BackgroundPrediction(BackgroundWorker bw)
        {
            bw.WorkerReportsProgress = true;
            bw.DoWork += new DoWorkEventHandler((o, args1) =>
            {
                time = 0;
                do
                {
                    Thread.Sleep(1000);
                    bw.ReportProgress(0);
                }
                while (time < 25);
            });
            bw.ProgressChanged += new ProgressChangedEventHandler((o, args1) =>
            {
                // Branches that end in a bare semicolon do nothing on purpose. In those cases the
                // only effect of the tick is the time increment below.
                if ((!running) && (status == "")) ;
                else
                {
                    // The running-false checks make sure a step starts only after the previous
                    // async method has finished and cleared running.
                    if ((!running) && (status.Contains("uploaded spectra"))) Predict();
                    else
                    {
                        if ((!running) && (status.Contains("predicted spectra"))) readResults();
                        else
                        {
                            if ((!running) && (status.Contains("retrieving results"))) ;
                            else
                            {
                                // While an upload is in progress the timeout counter keeps being
                                // reset, so a slow upload does not end the loop.
                                if ((running) && (status.Contains("uploading spectra"))) time = 0;
                                else
                                {
                                    if ((running) && (status.Contains("predicting spectra"))) ;
                                    else
                                    {
                                        if ((running) && (status.Contains("retrieving results"))) ;
                                        else
                                        {
                                            if ((!running) && (status.Contains("results available"))) Display();
                                            else
                                            {
                                                if (status == "no data found") ;
                                                else
                                                {
                                                    // "Done" is set only by Display when entries exist.
                                                    // time = 100 ends the DoWork loop, and the increment
                                                    // below is skipped for this status.
                                                    if (status == "Done")
                                                    {
                                                        running = false;
                                                        time = 100;
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }

                        }
                    }
                }
                // In every other state each tick counts toward the 25-tick limit. For example, "no
                // data found" stops the loop about 25 seconds after time was last reset.
                if (status != "Done") time++;
                Console.Out.WriteLine(time.ToString() + "  " + running.ToString() + " " + status);
            });
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((o, e) =>
            {
            });
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Fetches the instrument entry for serial number sn through the same block extraction and
        /// decoding as ReadResultsAsync. It stores the text in read and sets "retrieved models:
        /// sn", which ends BackgroundReadModels.
        /// </summary>
        public static async Task ReadModelsAsync()
        {
            try
            {
                errormessage = "";
                pc = "";
                if (network != "")
                {
                    using (HttpClient client = new HttpClient())
                    {
                        client.BaseAddress = new Uri(server);
                        running = true;
                        status = "sending read request: " + filename;
                        MultipartFormDataContent mpc = new MultipartFormDataContent();
                        HttpResponseMessage result = await client.PostAsync(@"/unet/UnetServlet?n=" + network + @"&v=2.0.0&p=PASSWORD_PLACEHOLDER&job=getinstrument&sn=" + sn, mpc);
                        string resultContent = await result.Content.ReadAsStringAsync();
                        int start = resultContent.IndexOf("<block>");
                        string block = resultContent.Substring(start + 7, resultContent.IndexOf("</block>") - start - 7);
                        string base64 = block.Replace('-', '+').Replace('_', '/');
                        byte[] compressed = Base64Decode(base64);
                        byte[] decompressed = Decompress(compressed);
                        if (decompressed != null)
                        {
                            read = Encoding.ASCII.GetString(decompressed);
                            status = "retrieved models: " + sn;
                        }
                        else
                            errormessage = "read error";
                        running = false;
                    }
                }
            }
            catch (Exception)
            {
                errormessage = "read error";
                running = false;
            }
        }

        /// <summary>
        /// This is the same polling pattern as BackgroundPrediction with a 50-tick limit. An active
        /// read request resets the counter.
        /// </summary>
        public static void BackgroundReadModels(BackgroundWorker bw)
        {
            bw.WorkerReportsProgress = true;
            bw.DoWork += new DoWorkEventHandler((o, args1) =>
            {
                time = 0;
                do
                {
                    Thread.Sleep(1000);
                    bw.ReportProgress(0);
                }
                while (time < 50);
            });
            bw.ProgressChanged += new ProgressChangedEventHandler((o, args1) =>
            {
                if ((!running) && (status == "")) ;
                else
                {
                    if ((running) && (status.Contains("sending read request"))) time = 0;
                    else
                    {
                        // Setting time to 100 is followed by the increment below, so time becomes
                        // 101. That is still at least 50, so the loop ends.
                        if ((!running) && (status.Contains("retrieved models"))) time = 100;
                        else
                        {
                            if (status == "no data found") ;
                            else
                            {
                                if (status == "Done")
                                {
                                    running = false;
                                    time = 100;
                                }
                            }
                        }
                    }
                }
                if (status != "Done") time++;
                Console.Out.WriteLine(time.ToString() + "  " + running.ToString() + " " + status);
            });
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((o, e) =>
            {
            });
            bw.RunWorkerAsync();

        }

        /// <summary>
        /// Sends the 14 values in array for instrument sn as one query parameter, with the values
        /// separated by "*".
        /// </summary>
        public static async Task SendInstAccAsync()
        {
            try
            {
                time = 0;
                if (network != "")
                {
                    using (HttpClient client = new HttpClient())
                    {
                        running = true;
                        client.BaseAddress = new Uri(server);
                        MultipartFormDataContent mpc = new MultipartFormDataContent();
                        status = "sending accuracy data";
                        // Joining uses the current culture, so in locales with a decimal comma the
                        // commas are then replaced with dots. For example, {1.5, 2} gives "1,5*2",
                        // which becomes "1.5*2". The "*" separator keeps this replacement from
                        // merging values.
                        string values = String.Join("*", array);
                        HttpResponseMessage result = await client.PostAsync(@"/unet/UnetServlet?n=" + network + @"&v=2.0.0&p=PASSWORD_PLACEHOLDER&job=setInstrumentEntry&sn=" + sn + "&array=" + values.Replace(",", "."), mpc);
                        await result.Content.ReadAsStringAsync();
                        status = "sent accuracy data";
                        running = false;
                    }
                }
            }
            catch (Exception)
            {
                errormessage = "sent error";
            }
        }

        /// <summary>
        /// The path of the spectrum file to upload. UploadSpectra reads this file and derives
        /// filesent and pc from it.
        /// </summary>
        public static string filename = "";
        /// <summary>
        /// The bare file name with spaces turned into underscores, as sent by UploadSpectra.
        /// PredictAsync uses it to name the file to predict.
        /// </summary>
        static string filesent = "";
        public static string read = "";
        public static string pc = "";
        public static string sn = "";
        public static string server = "http://prediction-server.example:8080";
        public static string network = "lanvitec";
        /// <summary>
        /// The exact status texts act as states for the ProgressChanged handlers, which match them
        /// by equality or substring. Changing any wording changes which step runs next.
        /// </summary>
        public static string status = "";
        public static string errormessage = "";
        /// <summary>
        /// A tick counter and stop signal shared by the async methods and the worker loops. It is
        /// reset to 0 at the start of each step and at each tick while work is active, and set to
        /// 100 to finish.
        /// </summary>
        public static int time = 0;
        /// <summary>
        /// True only while an HTTP step is in flight. The handlers wait for it to be false before
        /// starting the next step.
        /// </summary>
        public static bool running = false;
        static string version = "0.4.0";
        /// <summary>
        /// Holds the accuracy values sent by SendInstAccAsync.
        /// </summary>
        public static float[] array = new float[14];

        /// <summary>
        /// Returns null instead of throwing when the text is not valid base64.
        /// </summary>
        static private byte[] Base64Decode(string base64EncodedData)
        {
            try
            {
                return Convert.FromBase64String(base64EncodedData);
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        /// Drops the first two bytes (the zlib header) and inflates the rest as raw deflate data.
        /// It returns the inflated bytes, or null on any exception, including a null or too-short
        /// input.
        /// </summary>
        static private byte[] Decompress(byte[] zlib)
        {
            try
            {
                byte[] deflated = new byte[zlib.Length - 2];
                for (int i = 2; i < zlib.Length; i++) deflated[i - 2] = zlib[i];
                using (DeflateStream stream = new DeflateStream(new MemoryStream(deflated), CompressionMode.Decompress))
                {
                    const int size = 4870;
                    byte[] buffer = new byte[size];

                    using (MemoryStream memory = new MemoryStream())
                    {
                        // CopyTo reads the stream to its end. The loop after it appends whatever
                        // Read still returns, until Read returns 0.
                        stream.CopyTo(memory, size);
                        int count = 0;
                        do
                        {
                            count = stream.Read(buffer, 0, size);
                            if (count > 0)
                            {
                                memory.Write(buffer, 0, count);
                            }
                        }
                        while (count > 0);
                        return memory.ToArray();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
