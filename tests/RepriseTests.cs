/*
 * Tests of the resend folder, "reprises", of the resident spooler. Each resident is set up to copy
 * its packages into a target folder; when the target is missing the copy fails and, with
 * Reprises=1, the package waits in Output/reprises. At the next start, a dialog offers the waiting
 * packages, and the ticked ones are sent again.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class RepriseTests
    {
        static string CopyTo(string folder)
        {
            return "[GENERAL]\nMODE=COPYFILE\n[COPYFILE]\nPATH=" + folder + "\n";
        }

        [Fact]
        public void AFailedTransferIsOfferedAgainAtTheNextStart()
        {
            // The target folder is never created before the first run, so the copy fails.
            string target = Path.Combine(Helpers.TempDir(), "missing");
            // Resident.Ini takes Reprises, the MAD output path and DriverLight, here 1, target, 1.
            using (Resident r = new Resident(string.Format(Resident.Ini, 1, target, 1), CopyTo(target)))
            {
                var error = Dialogs.Answer("Erreur", "Return");
                r.Drop("job.tm", Resident.Job("Relance", Resident.Line(72, 700, "Relance")));
                Assert.True(error.Result);
                string reprises = Path.Combine(r.Output, "reprises");
                Assert.True(Helpers.WaitFor(() => Directory.GetFiles(reprises, "*.lgd").Length == 1, 10000));
                string package = Path.GetFileName(Directory.GetFiles(reprises).Single());

                // The first run is stopped and the target created, so the restarted run can copy;
                // the using block's later Dispose finds the process already ended.
                r.Dispose();
                Directory.CreateDirectory(target);
                var offer = Dialogs.Answer("Reprise des transferts", "Return");
                r.Start();

                Assert.True(offer.Result);
                // The package keeps its file name when it is sent again from reprises.
                Assert.True(Helpers.WaitFor(() => File.Exists(Path.Combine(target, package)), 30000));
                Assert.Empty(Directory.GetFiles(reprises));
            }
        }

        [Fact]
        public void AnUntickedFileIsDeletedAndTheTickedOneSent()
        {
            string target = Helpers.TempDir();
            // The resident starts only after the two waiting packages are written, so they are
            // there at start.
            using (Resident r = new Resident(string.Format(Resident.Ini, 1, target, 1), CopyTo(target), false))
            {
                string reprises = Path.Combine(r.Output, "reprises");
                Directory.CreateDirectory(reprises);
                File.WriteAllText(Path.Combine(reprises, "older.lgd"), "older");
                File.SetLastWriteTime(Path.Combine(reprises, "older.lgd"), DateTime.Now.AddHours(-1));
                File.WriteAllText(Path.Combine(reprises, "newer.lgd"), "newer");

                // One space press in the offer leaves older.lgd ticked and newer.lgd unticked; the
                // ticked file is copied, the other deleted, emptying the folder.
                var offer = Dialogs.Answer("Reprise des transferts", "space", "Return");
                r.Start();

                Assert.True(offer.Result);
                Assert.True(Helpers.WaitFor(() => File.Exists(Path.Combine(target, "older.lgd")), 30000));
                Assert.False(File.Exists(Path.Combine(target, "newer.lgd")));
                Assert.Empty(Directory.GetFiles(reprises));
            }
        }

        [Fact]
        public void WithoutReprisesAFailedPackageStays()
        {
            string target = Path.Combine(Helpers.TempDir(), "missing");
            // Reprises=0: the failed package stays in Output and no reprises folder is made.
            using (Resident r = new Resident(string.Format(Resident.Ini, 0, target, 1), CopyTo(target)))
            {
                var error = Dialogs.Answer("Erreur", "Return");
                r.Drop("job.tm", Resident.Job("Perdu", Resident.Line(72, 700, "Perdu")));

                Assert.True(error.Result);
                Assert.Single(Directory.GetFiles(r.Output, "*.lgd"));
                Assert.False(Directory.Exists(Path.Combine(r.Output, "reprises")));
            }
        }
    }
}
