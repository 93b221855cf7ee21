/*
 * Runs each SaBiNA job through its public static members against the UnetServlet program, which is
 * started once on a free loopback port by invoking that assembly's entry point. Before every test,
 * the constructor resets the shared static fields. Background jobs run on a BackgroundWorker that
 * RunWorker polls for up to a minute. Spectra are written to a temp folder, and their path becomes
 * SaBiNA.filename.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace SaBiNA.Tests
{
    // Each job through SaBiNA's public calls against the stand-in server of stubs/, one test at a time: SaBiNA's state is static.
    public class SaBiNATests
    {
        /// <summary>
        /// The static initializer starts the server once for all tests, so data stored by earlier
        /// tests stays in its memory; if it fails to start, every test fails with a type
        /// initialization error.
        /// </summary>
        static readonly string standIn = StartStandIn();

        /// <summary>
        /// Binding port 0 lets the OS pick an unused port; stopping the listener frees it again, so
        /// nothing listens there until something else binds it.
        /// </summary>
        static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static string StartStandIn()
        {
            int port = FreePort();
            string url = "http://127.0.0.1:" + port;
            MethodInfo main = Assembly.Load("UnetServlet").EntryPoint;
            // The server's Main blocks in app.Run, so it runs on a pool thread; its string[] is
            // wrapped in an object[] because Invoke takes the parameter list.
            Task.Run(() => main.Invoke(null, new object[] { new[] { "--urls", url } }));
            // Tries up to 200 connections 100 ms apart, about 20 seconds, and returns the URL at
            // the first one that succeeds.
            for (int i = 0; i < 200; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port)) return url;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception("the stand-in server did not start");
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test; network
        /// "tests" is the key the server stores spectra under.
        /// </summary>
        public SaBiNATests()
        {
            SaBiNA.server = standIn;
            SaBiNA.network = "tests";
            SaBiNA.status = "";
            SaBiNA.read = "";
            SaBiNA.running = false;
        }

        static string Spectrum(string name, string text)
        {
            string dir = Path.Combine(Path.GetTempPath(), "sabina-tests");
            Directory.CreateDirectory(dir);
            SaBiNA.filename = Path.Combine(dir, name);
            File.WriteAllText(SaBiNA.filename, text);
            return SaBiNA.filename;
        }

        /// <summary>
        /// Fails the test if the worker is still busy after 60 seconds instead of waiting forever.
        /// </summary>
        static void RunWorker(Action<BackgroundWorker> job)
        {
            BackgroundWorker bw = new BackgroundWorker();
            job(bw);
            DateTime end = DateTime.Now.AddSeconds(60);
            while (bw.IsBusy && DateTime.Now < end) Thread.Sleep(100);
            Assert.False(bw.IsBusy, "the worker did not end");
        }

        [Fact]
        public async Task PredictionShowsTheValuesComputedFromTheUploadedSpectrum()
        {
            // Four numbers give count 4 and mean (1+2+3+6)/4 = 3; the test expects code PT, the
            // first two letters of the file name.
            Spectrum("PT_spectrum.nir", "1 2\n3 6\n");
            await SaBiNA.UploadSpectra();
            StringWriter console = new StringWriter();
            TextWriter before = Console.Out;
            // Console output is captured to check the printed values and restored in finally, so a
            // failing job does not leave Console.Out redirected.
            Console.SetOut(console);
            try
            {
                RunWorker(SaBiNA.BackgroundPrediction);
            }
            finally
            {
                Console.SetOut(before);
            }
            Assert.Equal("Done", SaBiNA.status);
            Assert.Contains("code=\"PT\"", SaBiNA.read);
            Assert.Contains("count=\"4\" mean=\"3\"", SaBiNA.read);
            Assert.Contains("count 4" + Environment.NewLine + "mean 3" + Environment.NewLine, console.ToString());
        }

        [Fact]
        public async Task PredictionWithNoEntryReportsNoDataFound()
        {
            // The text holds no numbers, so the server adds no entry and the prediction is
            // expected to report "no data found".
            Spectrum("ND_empty.nir", "no numbers here");
            await SaBiNA.UploadSpectra();
            RunWorker(SaBiNA.BackgroundPrediction);
            Assert.Equal("no data found", SaBiNA.status);
        }

        [Fact]
        public async Task OtherFileTypesAreNotSent()
        {
            // The test expects nothing to be sent for .txt: pc stays empty and status keeps the
            // uploading message; the prediction run only has to end within the limit.
            string file = Spectrum("PT_spectrum.txt", "1 2 3");
            await SaBiNA.UploadSpectra();
            Assert.Equal("", SaBiNA.pc);
            Assert.Equal("uploading spectra: " + file, SaBiNA.status);
            RunWorker(SaBiNA.BackgroundPrediction);
        }

        [Fact]
        public async Task ReadModelsReturnsTheAccuracyValuesSent()
        {
            SaBiNA.sn = "SN-T1";
            // Fills the first 14 entries with 0.25, 1.25 … 13.25, which the read is expected to
            // return joined by '*'.
            for (int i = 0; i < 14; i++) SaBiNA.array[i] = i + 0.25f;
            await SaBiNA.SendInstAccAsync();
            Assert.Equal("sent accuracy data", SaBiNA.status);
            // The read task is started before the worker and awaited only after it has stopped,
            // the same order the example program uses.
            Task read = SaBiNA.ReadModelsAsync();
            RunWorker(SaBiNA.BackgroundReadModels);
            await read;
            Assert.Equal("retrieved models: SN-T1", SaBiNA.status);
            Assert.Contains("sn=\"SN-T1\" array=\"0.25*1.25*2.25*3.25*4.25*5.25*6.25*7.25*8.25*9.25*10.25*11.25*12.25*13.25\"", SaBiNA.read);
        }

        [Fact]
        public async Task AnEmptyNetworkSendsNothing()
        {
            Spectrum("PT_spectrum.nir", "1 2 3");
            // With an empty network, none of the three jobs is expected to change status or read.
            SaBiNA.network = "";
            SaBiNA.status = "as it was";
            await SaBiNA.UploadSpectra();
            await SaBiNA.ReadModelsAsync();
            await SaBiNA.SendInstAccAsync();
            Assert.Equal("as it was", SaBiNA.status);
            Assert.Equal("", SaBiNA.read);
        }

        [Fact]
        public async Task AnUnreachableServerSetsEachJobsError()
        {
            Spectrum("PT_spectrum.nir", "1 2 3");
            // Nothing listens on a freshly freed port, so each job's request fails and its own
            // error message is checked right after it.
            SaBiNA.server = "http://127.0.0.1:" + FreePort();
            await SaBiNA.UploadSpectra();
            Assert.Equal("upload error", SaBiNA.errormessage);
            RunWorker(SaBiNA.BackgroundPrediction);
            await SaBiNA.ReadModelsAsync();
            Assert.Equal("read error", SaBiNA.errormessage);
            RunWorker(SaBiNA.BackgroundReadModels);
            await SaBiNA.SendInstAccAsync();
            Assert.Equal("sent error", SaBiNA.errormessage);
        }

        [Fact]
        public async Task AnswersWithoutResultsEndTheJobsWithoutResults()
        {
            string url = "http://127.0.0.1:" + FreePort();
            // The text between the tags is not base64, so the prediction is expected to stop at
            // "read results error" with status left at "retrieving results".
            string answer = "<block>not base64</block>";
            WebApplication server = WebApplication.Create(new[] { "--urls", url });
            // The lambda captures the variable answer, so assigning it later changes every
            // following reply.
            server.MapPost("/unet/UnetServlet", () => answer);
            await server.StartAsync();
            SaBiNA.server = url;
            Spectrum("PT_spectrum.nir", "1 2 3");
            await SaBiNA.UploadSpectra();
            RunWorker(SaBiNA.BackgroundPrediction);
            Assert.Equal("read results error", SaBiNA.errormessage);
            Assert.Equal("retrieving results", SaBiNA.status);
            await SaBiNA.ReadModelsAsync();
            Assert.Equal("read error", SaBiNA.errormessage);
            // <unet><errors><error>no access</error></errors></unet> as a block
            answer = "<block>eJyzKc1LLbGzSS0qyi8qhtJ2efkKicnJqcXFNvoQASgNVKAPVg8AKKAT3w==</block>";
            await SaBiNA.UploadSpectra();
            RunWorker(SaBiNA.BackgroundPrediction);
            // The reply holds only an error and no product entries, so the prediction is expected
            // to end with "no data found".
            Assert.Equal("no data found", SaBiNA.status);
            await server.StopAsync();
        }
    }
}
