/*
 * Runs the certificate wizard's navigation end to end on the test thread, checking which page each
 * choice leads to, which inputs keep the current page with an error, and what each path installs
 * or reports. Each test instance builds its own form, model and recording notification view, joins
 * them through a page generator and controller, and starts the controller on the type selection
 * page. The Run helper pumps Windows Forms messages until each asynchronous controller step
 * completes. A STUB_CA_SETTINGS environment variable changes which CA settings the domain CA path
 * reads, and Dispose clears it.
 */
using EldeTo;
using ProxyCertificateWizard;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// Drives the wizard's own window, model, page generator and navigation, as Program joins them,
    /// with a notification view that records the errors instead of showing message boxes.
    /// </summary>
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// Stands in for the user-facing notification view: errors are kept in the order they are
        /// reported, and every prompt or button dialog answers OK, so confirmations let the wizard
        /// proceed without blocking.
        /// </summary>
        class RecordingNotificationView : INotificationView
        {
            public readonly List<string> Errors = new List<string>();

            public void SetAcceptButton(Button acceptButton) { }
            public void ShowError(Exception Exc) { Errors.Add(Exc.Message); }
            public void ShowError(string ErrorMessage, params object[] Args) { Errors.Add(string.Format(ErrorMessage, Args)); }
            /// <summary>
            /// Records the message through the formatting overload, so button dialogs land in the
            /// same list as plain errors.
            /// </summary>
            public int ShowError(MessageBoxButtons MBButtons, MessageBoxIcon MBIcon, string ErrorMessage, params object[] Args) { ShowError(ErrorMessage, Args); return (int)DialogResult.OK; }
            public void ShowBusyMessage(string MessageFmt, params object[] Args) { }
            public void ShowBusyMessage(Action CancelHandler, string MessageFmt, params object[] Args) { }
            public void HideBusyMessage() { }
            public DialogResult UserPrompt(string Message, string Caption, MessageBoxButtons MBButtons, MessageBoxIcon MBIcon) { return DialogResult.OK; }
            public IntPtr WindowHandle { get { return IntPtr.Zero; } }
        }

        readonly WizardForm form = new WizardForm();
        readonly CertificateWizardModel model = new CertificateWizardModel();
        readonly RecordingNotificationView notifications = new RecordingNotificationView();
        readonly WizardController controller;

        public WizardTests()
        {
            // Gives awaits inside the controller a Windows Forms context, so their continuations
            // are posted back to this thread and run while Run pumps messages; otherwise they
            // could touch the controls from a pool thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            controller = new WizardController(form, new CertificateWizardPageGenerator(form, model, notifications), model, notifications);
            // Starting here means every test, and every nested instance, begins on the type
            // selection page.
            Run(controller.Start());
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("STUB_CA_SETTINGS", null);
            form.Dispose();
        }

        /// <summary>
        /// Waits without blocking the message loop, because the controller's continuations only run
        /// when DoEvents processes them; a plain Wait would deadlock.
        /// </summary>
        static void Run(Task task)
        {
            while (!task.IsCompleted)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // GetResult rethrows the task's own exception rather than an AggregateException, so a
            // failing step fails the test with its real message.
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Flattens the form's control tree depth first; Single throws unless exactly one control
        /// of type T is present at that moment.
        /// </summary>
        T View<T>() where T : Control
        {
            Func<Control, IEnumerable<Control>> all = null;
            all = c => c.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(all(child)));
            return all(form).OfType<T>().Single();
        }

        string Text<TView, TControl>() where TView : Control where TControl : Control
        {
            // Reads only direct children of the view, one line per control, so text in nested
            // containers is not included.
            return string.Join("\n", View<TView>().Controls.OfType<TControl>().Select(c => c.Text));
        }

        /// <summary>
        /// Sets the type on the selection page and advances in one step, which the tests rely on
        /// after each Back to that page.
        /// </summary>
        void Choose(CertificateGenerationTypeEnum type)
        {
            View<TypeSelectionView>().CertificateGenerationType = type;
            Run(controller.Next());
        }

        [Fact]
        public void Navigation_follows_the_chosen_type_goes_back_and_cancels()
        {
            Assert.Equal(WizardPages.TypeSelection, controller.CurrentPage);
            Choose(CertificateGenerationTypeEnum.DomainCA);
            Assert.Equal(WizardPages.DomainCAInformation, controller.CurrentPage);
            Run(controller.Back());
            Choose(CertificateGenerationTypeEnum.Import);
            Assert.Equal(WizardPages.ImportCertificateSelectView, controller.CurrentPage);
            Run(controller.Back());
            Assert.Equal(WizardPages.TypeSelection, controller.CurrentPage);
            Choose(CertificateGenerationTypeEnum.SelfSigned);
            Assert.Equal(WizardPages.SelfSignedInformation, controller.CurrentPage);

            Run(controller.Cancel());

            Assert.Equal(WizardPages.FinishWithError, controller.CurrentPage);
            Assert.True(model.WizardWasCanceled);
            // Cancel leads to the error page rather than the normal finish page, with the model
            // flagged as canceled.
            Assert.Contains("canceled", Text<FinishWithErrorView, Label>());
        }

        [Fact]
        public void Next_keeps_the_page_for_an_empty_common_name_a_missing_file_no_template_or_no_CA()
        {
            Choose(CertificateGenerationTypeEnum.SelfSigned);
            View<SelfSignedInformationView>().CommonName = " ";
            Run(controller.Next());
            Assert.Equal(WizardPages.SelfSignedInformation, controller.CurrentPage);

            Run(controller.Back());
            Choose(CertificateGenerationTypeEnum.Import);
            View<ImportCertificateSelectFileView>().CertificateFilename = "missing.pfx";
            Run(controller.Next());
            Assert.Equal(WizardPages.ImportCertificateSelectView, controller.CurrentPage);

            Run(controller.Back());
            Choose(CertificateGenerationTypeEnum.DomainCA);
            // The first Next accepts the default information fields and reaches CA selection; the
            // second, with no template chosen, is the one that is refused.
            Run(controller.Next());
            Run(controller.Next());
            Assert.Equal(WizardPages.DomainCASelection, controller.CurrentPage);

            // With the variable pointing at a file that does not exist, the back-and-forward round
            // trip ends on CA selection again and records an error naming that file.
            Environment.SetEnvironmentVariable("STUB_CA_SETTINGS", "missing.settings");
            Run(controller.Back());
            Run(controller.Next());
            Assert.Equal(WizardPages.DomainCASelection, controller.CurrentPage);

            Assert.Equal(4, notifications.Errors.Count);
            Assert.Contains("common name", notifications.Errors[0]);
            Assert.Contains("missing.pfx", notifications.Errors[1]);
            Assert.Contains("template", notifications.Errors[2]);
            Assert.Contains("missing.settings", notifications.Errors[3]);
        }

        [Fact]
        public void Self_signed_path_installs_the_certificate_and_finishes()
        {
            Choose(CertificateGenerationTypeEnum.SelfSigned);
            View<SelfSignedInformationView>().CommonName = "wizard.example.test";
            Run(controller.Next());

            Assert.Equal(WizardPages.Finish, controller.CurrentPage);
            Assert.Contains("self-signed", Text<FinishView, Label>());
            var cert = new CertificateUtils().GetCertificateX509(model.Thumbprint);
            // Passing false reads the subject name, confirming the certificate found by the
            // model's thumbprint carries the common name typed in.
            Assert.Equal("wizard.example.test", cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false));
        }

        [Fact]
        public void Domain_CA_path_issues_from_a_published_template_and_ends_on_FinishWithError_when_refused()
        {
            Choose(CertificateGenerationTypeEnum.DomainCA);
            var information = View<DomainCAInformationView>();
            information.CommonName = "issued.example.test";
            information.Organization = "Example, Inc.";
            information.Country = "US";
            Run(controller.Next());
            Assert.Equal(@"localhost\Stub Issuing CA", Text<DomainCASelectionView, TextBox>());
            View<DomainCASelectionView>().SelectedTemplate = "WebServer";
            Run(controller.Next());

            Assert.Equal(WizardPages.Finish, controller.CurrentPage);
            var cert = new CertificateUtils().GetCertificateX509(model.Thumbprint);
            // Passing true reads the issuer name, so this checks the certificate was issued by the
            // stub CA rather than self-signed.
            Assert.Equal("Stub Issuing CA", cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true));
            // The comma inside the organization forces the value to be quoted in the subject
            // string.
            Assert.Contains("O=\"Example, Inc.\"", cert.Subject);

            // The CA stops publishing the template between the choice and the request.
            string settings = Path.GetTempFileName();
            File.WriteAllLines(settings, new[] { @"Config=localhost\Stub Issuing CA", "CAType=0", "Template=Machine 1.3.6.1.4.1.311.21.8.1.2" });
            // A separate instance gives a fresh form, model and controller; its constructor also
            // installs a new synchronization context.
            var refused = new WizardTests();
            refused.Choose(CertificateGenerationTypeEnum.DomainCA);
            Run(refused.controller.Next());
            refused.View<DomainCASelectionView>().SelectedTemplate = "WebServer";
            // Set only after the template was chosen, so the earlier CA selection page still
            // offered WebServer while the request reads settings that publish only another
            // template.
            Environment.SetEnvironmentVariable("STUB_CA_SETTINGS", settings);
            Run(refused.controller.Next());

            Assert.Equal(WizardPages.FinishWithError, refused.controller.CurrentPage);
            Assert.Contains("Denied by Policy Module", refused.Text<FinishWithErrorView, TextBox>());
            // Clears the environment variable as well, and the outer instance's Dispose clears it
            // again.
            refused.Dispose();
        }

        [Fact]
        public void Import_path_installs_the_PFX_and_a_wrong_password_ends_on_FinishWithError()
        {
            Choose(CertificateGenerationTypeEnum.Import);
            View<ImportCertificateSelectFileView>().CertificateFilename = EldeToTests.ProxyPfx;
            View<ImportCertificateSelectFileView>().CertificatePassword = EldeToTests.ProxyPfxPassword;
            Run(controller.Next());

            Assert.Equal(WizardPages.Finish, controller.CurrentPage);
            Assert.Contains("imported", Text<FinishView, Label>());
            Assert.NotNull(new CertificateUtils().GetCertificateX509(model.Thumbprint));

            var wrongPassword = new WizardTests();
            wrongPassword.Choose(CertificateGenerationTypeEnum.Import);
            wrongPassword.View<ImportCertificateSelectFileView>().CertificateFilename = EldeToTests.ProxyPfx;
            // No password is set, so the import fails; the test expects the error page, no
            // thumbprint on the model and a non-empty error text.
            Run(wrongPassword.controller.Next());

            Assert.Equal(WizardPages.FinishWithError, wrongPassword.controller.CurrentPage);
            Assert.Null(wrongPassword.model.Thumbprint);
            Assert.NotEqual("", wrongPassword.Text<FinishWithErrorView, TextBox>());
            wrongPassword.Dispose();
        }
    }
}
