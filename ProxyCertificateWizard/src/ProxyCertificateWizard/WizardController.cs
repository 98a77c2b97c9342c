/*
 * Moves the wizard from page to page. Next runs the current presenter's Validate and SaveState and
 * keeps the page when either fails; the page that follows depends on the chosen certificate type.
 * Back returns to the previous page, and Cancel ends on the error finish page. The execute page
 * goes on by itself to Finish or FinishWithError once its job is done.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ProxyCertificateWizard
{
    /// <summary>
    /// Owns the page order and the history. Each presenter only loads, checks and saves its own
    /// page through the shared model.
    /// </summary>
    public class WizardController
    {
        IWizardView                 view;
        WizardPageGenerator         generator;
        CertificateWizardModel      model;
        INotificationView           notificationView;
        /// <summary>
        /// Holds the pages that Next has left, so Back can pop them in reverse order. The execute
        /// and finish pages are never pushed.
        /// </summary>
        readonly Stack<WizardPages> history = new Stack<WizardPages>();
        /// <summary>
        /// The presenter of the page on screen. Next and Cancel call it, so Start must run before
        /// any button request.
        /// </summary>
        WizardPagePresenter         presenter;
        /// <summary>
        /// Set while a page is loading or being left, so that requests made meanwhile are ignored.
        /// </summary>
        bool                        busy;

        public WizardPages CurrentPage { get; private set; }

        public WizardController(IWizardView View,
                                WizardPageGenerator Generator,
                                CertificateWizardModel Model,
                                INotificationView NotificationView)
        {
            view = View;
            generator = Generator;
            model = Model;
            notificationView = NotificationView;

            // The handlers are async void lambdas. The busy flag, not the event, stops overlapping
            // requests.
            view.RequestNext += async (sender, e) => await Next();
            view.RequestBack += async (sender, e) => await Back();
            view.RequestCancel += async (sender, e) => await Cancel();
        }

        public Task Start()
        {
            // Shows the first page. Program starts it without awaiting it, before Application.Run.
            return ShowPage(WizardPages.TypeSelection);
        }

        public async Task Next()
        {
            // Ignores Next while a page loads. This also covers the whole execute job, because
            // ShowPage stays busy until Load completes.
            if (busy)
                return;
            busy = true;
            try
            {
                // SaveState runs only after Validate passes, so a page never stores values it has
                // rejected.
                await presenter.Validate();
                await presenter.SaveState();
            }
            catch (Exception exc)
            {
                // busy must be cleared here, or every later Next, Back and Cancel would be ignored
                // and the page would be stuck.
                busy = false;
                notificationView.ShowError(exc);
                return;
            }
            // The current page is pushed before moving on, so Back returns to it.
            history.Push(CurrentPage);
            await ShowPage(NextPage(CurrentPage));
        }

        public async Task Back()
        {
            // Back doesn't call SaveState, so changes made on the current page are not kept. It
            // does nothing when the history is empty.
            if (busy || history.Count == 0)
                return;
            await ShowPage(history.Pop());
        }

        public async Task Cancel()
        {
            if (busy)
                return;
            // Lets the current presenter act before the wizard ends. The finish page is then shown
            // with WizardWasCanceled set.
            await presenter.Cancel();
            model.WizardWasCanceled = true;
            // The history is cleared so nothing is left to go back to from the finish page.
            history.Clear();
            await ShowPage(WizardPages.FinishWithError);
        }

        async Task ShowPage(WizardPages Page)
        {
            // The two end pages take no further steps: Back and Next are turned off, and Cancel
            // becomes Close.
            bool finished = Page == WizardPages.Finish || Page == WizardPages.FinishWithError;

            busy = true;
            try
            {
                CurrentPage = Page;
                // Back is enabled only when there is a page to return to.
                view.BackEnabled = history.Count > 0 && !finished;
                view.NextEnabled = !finished;
                view.CancelIsClose = finished;
                // The generator builds the page and its presenter. Load is awaited inside the busy
                // window, so requests made meanwhile are dropped.
                presenter = generator.DisplayWizardPage(Page);
                await presenter.Load();
            }
            finally
            {
                busy = false;
            }

            // The execute page advances by itself once Load completes. The recursive call shows
            // Finish or FinishWithError, which does not advance again.
            if (Page == WizardPages.Execute)
                await ShowPage(NextPage(Page));
        }

        /// <summary>
        /// Gives the page after Page. For example, DomainCA goes TypeSelection,
        /// DomainCAInformation, DomainCASelection, Execute. SelfSigned goes TypeSelection,
        /// SelfSignedInformation, Execute. Import goes TypeSelection, ImportCertificateSelectView,
        /// Execute.
        /// </summary>
        WizardPages NextPage(WizardPages Page)
        {
            switch (Page)
            {
                case WizardPages.TypeSelection:
                    switch (model.CertificateGenerationType)
                    {
                        case CertificateGenerationTypeEnum.SelfSigned:
                            return WizardPages.SelfSignedInformation;
                        case CertificateGenerationTypeEnum.DomainCA:
                            return WizardPages.DomainCAInformation;
                        default:
                            return WizardPages.ImportCertificateSelectView;
                    }

                case WizardPages.DomainCAInformation:
                    return WizardPages.DomainCASelection;

                case WizardPages.Execute:
                    // The execute presenter sets InstallationException only when the job throws. A
                    // null value means the certificate was installed.
                    return model.InstallationException == null ? WizardPages.Finish : WizardPages.FinishWithError;

                default:
                    return WizardPages.Execute;
            }
        }
    }
}
