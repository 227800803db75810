using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using StiplyApi;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

// The tests share the console, the registry, the stand-in's port and the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Stiply.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// A one-page PDF with each text on a line of its own, in a folder and under a name with capitals.
        /// </summary>
        internal static string WritePdf(params string[] texts)
        {
            var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Helvetica);
            var page = builder.AddPage(PageSize.A4);
            for (int i = 0; i < texts.Length; i++)
                page.AddText(texts[i], 12, new PdfPoint(50, 800 - 20 * i), font);
            string folder = Path.Combine(Path.GetTempPath(), "Stiply" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "Contract Ouders.pdf");
            File.WriteAllBytes(path, builder.Build());
            return path;
        }

        /// <summary>
        /// Runs the program through its entry point and returns what it printed. With an error,
        /// Main waits in the error window: the text it shows is returned in shown, and the window closed.
        /// </summary>
        static string Run(string[] args, out string shown)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            var main = new Thread(() => typeof(Stiply).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            shown = null;
            while (!main.Join(100))
            {
                var form = Application.OpenForms.OfType<ErrorForm>().FirstOrDefault(f => f.IsHandleCreated && f.Visible);
                if (form == null)
                    continue;
                shown = (string)form.Invoke(new Func<string>(() => form.Controls.OfType<TextBox>().Single().Text));
                form.Invoke(new Action(form.Close));
            }
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });
            return output.ToString();
        }

        static string Run(params string[] args)
        {
            string shown;
            string output = Run(args, out shown);
            Assert.True(shown == null, shown);
            return output;
        }

        static StiplyApiServer StartApi(string password = null)
        {
            var api = new StiplyApiServer(ConfigurationManager.AppSettings["EndPoint"], ConfigurationManager.AppSettings["UserName"],
                password ?? ConfigurationManager.AppSettings["Password"]);
            api.Start();
            return api;
        }

        [Fact]
        public void MissingDocumentIsReportedInTheErrorWindow()
        {
            string shown;
            string output = Run(new[] { "/document=/tmp/Missing.pdf" }, out shown);

            Assert.Contains("Bestand bestaat niet: /tmp/Missing.pdf", output);
            Assert.Contains("[System.Exception] Bestand bestaat niet: /tmp/Missing.pdf", shown);
        }

        [Fact]
        public void DocumentWithoutFirstParentOrChildminderPlaceholderIsRefused()
        {
            string shown;
            string output = Run(new[] { "/document=" + WritePdf("{{signature2}}", "{{signaturecompany}}") }, out shown);

            Assert.Contains("Positionering van de handtekening niet gevonden", output);
            Assert.Contains("Positionering van de handtekening niet gevonden", shown);
            Assert.Contains("Document: Contract Ouders.pdf", shown);
        }

        [Fact]
        public void SendsTheSignRequestWithItsSigners()
        {
            string pdf = WritePdf("{{signature1}}", "{{signature2}}", "{{signatureG}}", "{{signaturecompany}}",
                "{{textfield1_1}}", "{{textfield1_2}}", "{{textfield2_1}}");
            var api = StartApi();
            string output;
            try
            {
                output = Run("/DOCUMENT=" + pdf, "/recipient1=ouder1@example.org", "/recipient2=ouder2@example.org",
                    "/childminder=gastouder@example.org", "/comment=Contract Voor Jan = 2 Dagen", "/emandate=NL12ABCD");
            }
            finally
            {
                api.Stop();
            }

            var request = api.SignRequests.Values.Single();
            Assert.Equal("Contract Ouders.pdf", request.DocName);
            Assert.Equal("Contract Voor Jan = 2 Dagen", request.Comment);
            Assert.Equal("2w", request.Term);
            Assert.Equal(new FileInfo(pdf).Length, request.FileSize);
            Assert.True(request.Sent);
            Assert.Equal(new[] { "ouder1@example.org", "ouder2@example.org", "gastouder@example.org", ConfigurationManager.AppSettings["OrganisationMail"] },
                request.Signers.Select(s => s["email"]));
            Assert.Equal(new[] { "signature1", "signature2", "signatureG", "signaturecompany" }, request.Signers.Select(s => StiplyApiServer.Names(s, "roles").Single()));
            Assert.Equal(new[] { "textfield1_1", "textfield1_2" }, StiplyApiServer.Names(request.Signers[0], "fields"));
            Assert.Equal(new[] { "textfield2_1" }, StiplyApiServer.Names(request.Signers[1], "fields"));
            Assert.Empty(StiplyApiServer.Names(request.Signers[2], "fields"));
            Assert.Equal("NL12ABCD", ((Dictionary<string, object>)request.Signers[0]["signer_id"])["code"]);
            Assert.True(request.Signers.Skip(1).All(s => !s.ContainsKey("signer_id")));
            Assert.Contains("Test Stiply connectie", output);
            Assert.Contains(api.SignRequests.Keys.Single(), output);
        }

        [Fact]
        public void QueuedSignRequestIsMadeButNotSent()
        {
            var api = StartApi();
            string output;
            try
            {
                // The second parent's placeholder is there, but without an address no signer is added.
                output = Run("/document=" + WritePdf("{{signature1}}", "{{signature2}}"), "/recipient1=ouder1@example.org", "/queuesignrequest");
            }
            finally
            {
                api.Stop();
            }

            var request = api.SignRequests.Values.Single();
            Assert.False(request.Sent);
            Assert.Equal("ouder1@example.org", request.Signers.Single()["email"]);
            Assert.Contains("!!! Document niet verzonden !!!", output);
        }

        [Fact]
        public void RegistryMessageAndTermOverrideTheSettings()
        {
            // Stiply in debug mode prints the registry key it reads for this administration and user.
            var keyOutput = new StringWriter();
            Console.SetOut(keyOutput);
            new Stiply(true, 3, "registertest", "").GetRegistryValue<string>("SignRequestTerm");
            string key = keyOutput.ToString().Trim().Substring(@"HKEY_CURRENT_USER\".Length).TrimEnd('\\');
            using (var registryKey = Registry.CurrentUser.CreateSubKey(key))
            {
                registryKey.SetValue("SignRequestMessage", "Beste ouder,|Met vriendelijke groet");
                registryKey.SetValue("SignRequestTerm", "1m");
            }
            var api = StartApi();
            try
            {
                Run("/document=" + WritePdf("{{signature1}}"), "/recipient1=ouder1@example.org", "/administration=3", "/user=registertest", "/term=");
            }
            finally
            {
                api.Stop();
                Registry.CurrentUser.DeleteSubKeyTree(key);
            }

            var request = api.SignRequests.Values.Single();
            Assert.Equal("Beste ouder,<br>Met vriendelijke groet", request.Message);
            Assert.Equal("1m", request.Term);
        }

        [Fact]
        public void RefusalOfTheServiceIsShownInTheErrorWindow()
        {
            var api = StartApi("ander wachtwoord");
            string shown;
            try
            {
                Run(new[] { "/document=" + WritePdf("{{signature1}}"), "/recipient1=ouder1@example.org" }, out shown);
            }
            finally
            {
                api.Stop();
            }

            Assert.Contains("[Stiply.StiplyException] Gebruikersnaam of wachtwoord onjuist", shown);
            Assert.Empty(api.SignRequests);
        }

        [Fact]
        public void ObjectExtensionsAndReplaceFirst()
        {
            var dictionary = new { name = "signature1" }.AddProperty("email", "ouder1@example.org");

            Assert.Equal("signature1", dictionary["name"]);
            Assert.Equal("ouder1@example.org", dictionary["email"]);
            Assert.Throws<ArgumentException>(() => new { name = "signature1" }.AddProperty("name", "signature2"));
            var stiply = new Stiply(false, 1, "", "");
            Assert.Equal("a+b-c", stiply.ReplaceFirst("a-b-c", "-", "+"));
            Assert.Equal("a-b-c", stiply.ReplaceFirst("a-b-c", "*", "+"));
        }
    }
}
