/*
 * Runs the SaBiNA jobs in turn through its static fields. The arguments set server, file and sn,
 * and the prediction runs only after a successful upload. An array is then filled and sent, models
 * are read, and the shared status, errormessage and read are printed after each job.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace SaBiNA.Example
{
    // Runs every job of SaBiNA in turn: dotnet run --project example -- SERVER SPECTRUMFILE SERIALNUMBER
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // Fewer than three arguments throw IndexOutOfRangeException here, before any request
            // is made.
            SaBiNA.server = args[0];
            SaBiNA.filename = args[1];
            SaBiNA.sn = args[2];

            await SaBiNA.UploadSpectra();
            Show("UploadSpectra");
            if (SaBiNA.status.StartsWith("uploaded spectra"))
            {
                BackgroundWorker bw = new BackgroundWorker();
                SaBiNA.BackgroundPrediction(bw);
                Wait(bw);
                Show("BackgroundPrediction");
            }
            else
            {
                Console.WriteLine("the upload did not go through: prediction skipped");
            }

            // Entry i becomes 0.5 + i/10, so 0.5, 0.6, 0.7 and so on.
            for (int i = 0; i < SaBiNA.array.Length; i++) SaBiNA.array[i] = 0.5f + i / 10f;
            await SaBiNA.SendInstAccAsync();
            Show("SendInstAccAsync");

            BackgroundWorker bwr = new BackgroundWorker();
            Task read = SaBiNA.ReadModelsAsync();
            SaBiNA.BackgroundReadModels(bwr);
            Wait(bwr);
            await read;
            Show("ReadModelsAsync");
        }

        /// <summary>
        /// Polls every 100 ms with no time limit, so a worker that never finishes keeps the program
        /// waiting.
        /// </summary>
        static void Wait(BackgroundWorker bw)
        {
            while (bw.IsBusy) Thread.Sleep(100);
        }

        static void Show(string job)
        {
            Console.WriteLine(job + ": status = " + SaBiNA.status + "; errormessage = " + SaBiNA.errormessage + "; read = " + SaBiNA.read);
        }
    }
}
