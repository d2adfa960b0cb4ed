/*
 * Drives EncFile.Form1 end to end. Private controls are reached by name through Field, and Dialogs
 * captures and answers message boxes. Reset, Register and USB_Key_Files prepare the TPM, USB and
 * key files the form reads. Each test instance gets its own temporary work folder, and Dispose
 * closes the form and deletes that folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static Security.Tests.Program_Folder;

namespace Security.Tests
{
    public class EncFileTests : IDisposable
    {
        EncFile.Form1 form;
        /// <summary>
        /// xUnit builds a new instance for each test, so this folder name is unique to each test.
        /// </summary>
        readonly string work = Path.Combine(Path.GetTempPath(), "encfile-" + Guid.NewGuid().ToString("N"));

        void Start()
        {
            // The known test password is placed where EncFile keeps it, before the form is
            // created.
            EncFile.Program.TPM_PWD = Password;
            form = new EncFile.Form1();
            // Showing the form raises Load, which runs the TPM check.
            form.Show();
        }

        /// <summary>Runs Encrypt or Decrypt on the file into the folder and returns the reported result.</summary>
        string Run(string button, string file, string folder, Func<Form, DialogResult> answer = null)
        {
            Directory.CreateDirectory(folder);
            Field<TextBox>(form, "Source_Text").Text = file;
            Field<TextBox>(form, "Output_Text").Text = folder;
            // Messages shown during the click are collected, and answer supplies the result for
            // any question box.
            using (Dialogs dialogs = new Dialogs(answer))
            {
                Field<Button>(form, button).PerformClick();
                return dialogs.Text;
            }
        }

        byte[] Plain(int size)
        {
            Directory.CreateDirectory(work);
            byte[] plain = new byte[size];
            // Seeding with the size makes the content for each size repeatable.
            new Random(size).NextBytes(plain);
            File.WriteAllBytes(Path.Combine(work, "plain.txt"), plain);
            return plain;
        }

        public void Dispose()
        {
            if (form != null) form.Dispose();
            if (Directory.Exists(work)) Directory.Delete(work, true);
        }

        [Fact]
        public void Without_Password_Argument_It_Ends()
        {
            EncFile.Program.TPM_PWD = null;
            Run_Main(typeof(EncFile.Form1), new string[0]);
            Assert.Null(EncFile.Program.TPM_PWD);
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is EncFile.Form1);
        }

        [Theory]
        [InlineData("chip=0", "Please check TPM Chipset states!No TPM chip found")]
        [InlineData("chip=1\nstate1=1", "Please check TPM Chipset states!")]
        [InlineData("chip=1\nstate1=2\nstate2=1", "Please check TPM Owner states!")]
        [InlineData("chip=1\nstate1=2\nstate2=2\nstate3=1", "Please check TPM user states!")]
        [InlineData("chip=1\nstate1=2\nstate2=2\nstate3=2\nstate8=2", "Please check TPM states!")]
        [InlineData("chip=1\nstate1=2\nstate2=2\nstate3=2\nstate8=6", "")]
        public void Start_Checks_The_TPM_And_Closes_When_It_Fails(string tpm, string message)
        {
            // Each case fails one more step of the checks in order: chip, owner, user, then state
            // 8. Only state8=6 passes, and with chip=0 the Connect exception text follows the
            // message.
            Reset(tpm: tpm + "\n");
            using (Dialogs dialogs = new Dialogs())
            {
                Start();
                Assert.True(message == "" || dialogs.Wait(message));
                Assert.Equal(message, dialogs.Text);
                // The form stays visible only when no message appeared.
                Assert.Equal(message == "", form.Visible);
            }
        }

        /// <summary>
        /// 1020 and 1024 give lengths just under and exactly at 1024, and the last case adds a
        /// second drive line beside the key drive.
        /// </summary>
        [Theory]
        [InlineData(100)]
        [InlineData(1020)]
        [InlineData(1024)]
        [InlineData(5000)]
        [InlineData(100, "E " + Serial + "\nF 0000BBBB2222\n")]
        public void Encrypt_Then_Decrypt_With_USB_Key_Gives_The_Same_Bytes(int size, string usb = "E " + Serial + "\n")
        {
            Reset(usb: usb);
            Register(Serial, 1, "0000BBBB2222", 1);
            USB_Key_Files();
            Start();
            byte[] plain = Plain(size);
            Assert.Equal("Encrypt file success!", Run("Enc_But", Path.Combine(work, "plain.txt"), Path.Combine(work, "out")));
            byte[] encrypted = File.ReadAllBytes(Path.Combine(work, "out", "plain.txt.bmp"));
            byte[] bmp = File.ReadAllBytes("B1.bmp");
            // The output starts with the bytes of B1.bmp.
            Assert.Equal(bmp, encrypted.Take(bmp.Length));
            // After the image and 128 more bytes, the content must no longer match the plain
            // bytes.
            Assert.NotEqual(plain, encrypted.Skip(bmp.Length + 128).Take(size));
            // Cleared so that decryption has to read the password back from the USB key, as the
            // next lines check.
            EncFile.Program.TPM_PWD = "";
            Assert.Equal("Decrypt file success!", Run("Dec_But", Path.Combine(work, "out", "plain.txt.bmp"), Path.Combine(work, "dec")));
            Assert.Equal(Password, EncFile.Program.TPM_PWD);
            Assert.Equal(plain, File.ReadAllBytes(Path.Combine(work, "dec", "plain.txt")));
        }

        [Theory]
        [InlineData(DialogResult.Yes, "Decrypt file success!", "")]
        [InlineData(DialogResult.No, "Decrypt file fail!", "")]
        [InlineData(DialogResult.Yes, "Decrypt file success!", null)]
        public void Decrypt_Without_USB_Key_Asks_To_Go_On_By_Hand(DialogResult answer, string result, string usb)
        {
            Reset(usb: usb);
            Start();
            byte[] plain = Plain(2000);
            Assert.Equal("Encrypt file success!", Run("Enc_But", Path.Combine(work, "plain.txt"), Path.Combine(work, "out")));
            string messages = Run("Dec_But", Path.Combine(work, "out", "plain.txt.bmp"), Path.Combine(work, "dec"), f => answer);
            Assert.StartsWith("Load USB Key fail,PLease check your TPM Key", messages);
            Assert.EndsWith(result, messages);
            // Only a Yes answer lets decryption write the output file.
            Assert.Equal(answer == DialogResult.Yes, File.Exists(Path.Combine(work, "dec", "plain.txt")));
            Assert.Equal("Encrypt file success!", Run("Enc_But", Path.Combine(work, "plain.txt"), Path.Combine(work, "out")));
        }

        [Fact]
        public void Last_Folders_Are_Remembered_And_Output_Folder_Opened()
        {
            Reset();
            Start();
            Plain(10);
            Run("Enc_But", Path.Combine(work, "plain.txt"), Path.Combine(work, "out"));
            // Disposing and starting again shows that the folders come from storage and not from
            // the old form.
            form.Dispose();
            Start();
            // The source box gets the folder of the file, not the file itself.
            Assert.Equal(work, Field<TextBox>(form, "Source_Text").Text);
            Assert.Equal(Path.Combine(work, "out"), Field<TextBox>(form, "Output_Text").Text);
            Field<Button>(form, "Open_But").PerformClick();
            // Pump keeps polling until programs.log shows the explorer.exe call for the output
            // folder.
            Assert.True(Pump(() => Log("programs.log").Contains("explorer.exe " + Path.Combine(work, "out"))));
        }
    }
}
