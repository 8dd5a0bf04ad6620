using System.IO;
using Microsoft.Win32;
using RenteNo;
using Xunit;

namespace MileTia.Tests
{
    public class RenteNoTests
    {
        CRenteNo utils = CRenteNo.getInstance();
        string temp = Path.GetTempPath();

        public RenteNoTests()
        {
            Converter.Install();
        }

        [Fact]
        public void PlainSwitchStartsTheConverterFromCurrentUserBeforeLocalMachine()
        {
            // Both hives now name a program, and each program logs to its own file; the
            // current-user one, set by Install, must win, so -about lands in AlnoNorConverter.log.
            Registry.LocalMachine.CreateSubKey(Converter.KeyPath).SetValue("ExeFileName", Converter.Dir + "BunkspeedStarter.exe");
            Assert.Equal("-about", Converter.Logged(utils.CallAbout));

            // With the current-user value gone, the local-machine value is the only one left, and
            // the starter's log shows that it was read.
            Registry.CurrentUser.CreateSubKey(Converter.KeyPath).DeleteValue("ExeFileName");
            Assert.Equal("-help", Converter.Logged(utils.CallHelp, "BunkspeedStarter"));
            Registry.LocalMachine.DeleteSubKey(Converter.KeyPath);
        }

        [Fact]
        public void NothingStartsWhenTheLocationIsUnsetOrMissing()
        {
            // Logged answers null when no line reaches the log within the wait; three seconds
            // covers both calls, one with no value name and one naming a value that does not
            // exist.
            Assert.Null(Converter.Logged(() =>
            {
                utils.SetRegistryKeyLocation(Converter.KeyPath, null);
                utils.CallRegister();
                utils.SetRegistryKeyLocation(Converter.KeyPath, "NoSuchValue");
                utils.CallRegister();
            }, waitMilliseconds: 3000));
        }

        [Fact]
        public void FileCallsQuoteEachNameOnce()
        {
            Assert.Equal("-dwf2pdf \"/tmp/a b.dwf\"", Converter.Logged(() => utils.CallDwf2Pdf("/tmp/a b.dwf")));
            Assert.Equal("-extExport \"/tmp/a b.sldprt\"", Converter.Logged(() => utils.CallExportFile("\"/tmp/a b.sldprt\"")));
            Assert.Equal("-htmlExport \"/tmp/a b.dwf\"", Converter.Logged(() => utils.CallExportHTML("\"/tmp/a b.dwf")));
            // CallExportPdf adds -c and the name again unless its second argument is false.
            Assert.Equal("-pdfexport \"/tmp/a b.dwf\" -c \"/tmp/a b.dwf\"", Converter.Logged(() => utils.CallExportPdf("/tmp/a b.dwf")));
            Assert.Equal("-pdfexport \"/tmp/a b.dwf\"", Converter.Logged(() => utils.CallExportPdf("/tmp/a b.dwf", false)));
            Assert.Equal("-ie \"/tmp/in 1.dwf\" \"/tmp/out 1.pdf\"", Converter.Logged(() => utils.CallImportExport("/tmp/in 1.dwf", "\"/tmp/out 1.pdf\"")));
        }

        [Fact]
        public void TransferToBunkspeedStartsTheStarterBesideTheLibraryWithTheFileAlone()
        {
            // The starter logs under its own name, and it gets the file name alone with no switch.
            Assert.Equal("\"/tmp/a b.sldprt\"", Converter.Logged(() => utils.CallTransferToBunkspeed("/tmp/a b.sldprt"), "BunkspeedStarter"));
        }

        [Fact]
        public void GetValidTempFileNameAnswersAFreeNameInTheTempFolder()
        {
            // With the default name free, it comes back unchanged; Model.sldasm passed with sldprt
            // also comes back unchanged.
            File.Delete(temp + "AlnoNorDWFFile.dwf");
            Assert.Equal("AlnoNorDWFFile.dwf", utils.GetValidTempFileName());
            Assert.Equal("Model.sldasm", utils.GetValidTempFileName("Model.sldasm", "sldprt"));

            // While Locked.sldprt is held with no sharing, that name counts as taken, and one
            // digit is put before the extension.
            using (File.Open(temp + "Locked.sldprt", FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Assert.Matches(@"^Locked\d\.sldprt$", utils.GetValidTempFileName("Locked", "sldprt"));
            }
        }

        [Fact]
        public void DeleteFileIsTrueOnlyWhenTheFileIsGone()
        {
            string fileName = temp + "Deleted.dwf";
            File.Delete(fileName);
            // A file that is not there counts as deleted.
            Assert.True(utils.DeleteFile(fileName));

            File.WriteAllText(fileName, "dwf");
            // Held open with no sharing, the file cannot be deleted: the call answers false and
            // leaves the file in place.
            using (File.Open(fileName, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                Assert.False(utils.DeleteFile(fileName));
            }
            Assert.True(File.Exists(fileName));

            Assert.True(utils.DeleteFile(fileName));
            Assert.False(File.Exists(fileName));
        }
    }
}
