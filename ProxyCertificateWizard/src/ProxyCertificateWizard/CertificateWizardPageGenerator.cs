/*
 * Maps each wizard page identifier to a new view and presenter, shows the view inside the wizard
 * container, and returns the presenter to the caller. Every presenter is built around the same
 * model and notification view given to the constructor, so values entered on one page reach later
 * pages through that shared model. Nothing is cached: asking for the same page twice builds a
 * second view and presenter.
 */
namespace ProxyCertificateWizard
{
    /// <summary>
    /// This is a view building class.
    /// It knows how to create and parameterize each page
    /// 
    /// The pages created by this generator are all CertificateWizardPages
    /// </summary>
    public class CertificateWizardPageGenerator : WizardPageGenerator
    {
        /// <summary>
        /// Host that displays each page; also handed to ExecutePresenter, the only presenter here
        /// that receives it.
        /// </summary>
        IWizardView                 container;
        /// <summary>
        /// Single model instance shared by every presenter this generator creates.
        /// </summary>
        CertificateWizardModel      model;
        /// <summary>
        /// Passed unchanged to every presenter so all pages report through the same view.
        /// </summary>
        INotificationView           notificationView;

        public CertificateWizardPageGenerator(IWizardView ContainerView,
                                                CertificateWizardModel Model,
                                                INotificationView NotificationView)
        {
            container = ContainerView;
            model = Model;
            notificationView = NotificationView;
        }

        /// <summary>
        /// This method handles creating and displaying pages for the passed in page.
        /// </summary>
        public override WizardPagePresenter DisplayWizardPage(WizardPages Page)
        {
            // An identifier without a case here returns null and shows nothing, so callers must
            // handle a null presenter.
            switch (Page)
            {
                case WizardPages.TypeSelection:
                        return DisplayTypeSelectionPage();

                case WizardPages.SelfSignedInformation:
                        return DisplaySelfSignedInformationPage();

                case WizardPages.ImportCertificateSelectView:
                    // The ImportCertificateSelectView identifier selects the file-selection page
                    // and presenter.
                    return DisplayImportCertificateSelectFilePage();

                case WizardPages.DomainCAInformation:
                        return DisplayDomainCAInformationPage();

                case WizardPages.DomainCASelection:
                        return DisplayDomainCASelectionPage();

                case WizardPages.Execute:
                        return DisplayExecutePage();

                case WizardPages.FinishWithError:
                        return DisplayFinishWithErrorPage();

                case WizardPages.Finish:
                        return DisplayFinishPage();

                default:
                        return null;
            }
        }
        
        /// <summary>
        /// This method handles creating and displaying pages for the passed in popup page.
        /// </summary>
        public override void DisplayPopupPage(PopupPages Page)
        {
            // At this time we do not display any pop up pages so this functions is a no-op
        }

        TypeSelectionPresenter DisplayTypeSelectionPage()
        {
            TypeSelectionView view = new TypeSelectionView();
            TypeSelectionPresenter presenter = new TypeSelectionPresenter(view, notificationView, model);
            // The page is shown only after the presenter is built, because the container takes its
            // title and description from PageName and PageDescription set by that presenter.
            container.ShowWizardPage(presenter.PageName, presenter.PageDescription, view);
            return presenter;
        }

        SelfSignedInformationPresenter DisplaySelfSignedInformationPage()
        {
            SelfSignedInformationView view = new SelfSignedInformationView();
            SelfSignedInformationPresenter presenter = new SelfSignedInformationPresenter(view, notificationView, model);
            container.ShowWizardPage(presenter.PageName, presenter.PageDescription, view);
            return presenter;
        }

        ImportCertificateSelectFilePresenter DisplayImportCertificateSelectFilePage()
        {
            ImportCertificateSelectFileView view = new ImportCertificateSelectFileView();
            ImportCertificateSelectFilePresenter presenter = new ImportCertificateSelectFilePresenter(view, notificationView, model);
            container.ShowWizardPage(presenter.PageName, presenter.PageDescription, view);
            return presenter;
        }

        DomainCAInformationPresenter DisplayDomainCAInformationPage()
        {
            DomainCAInformationView view = new DomainCAInformationView();
            DomainCAInformationPresenter presenter = new DomainCAInformationPresenter(view, notificationView, model);
            container.ShowWizardPage(presenter.PageName, presenter.PageDescription, view);
            return presenter;
        }

        DomainCASelectionPresenter DisplayDomainCASelectionPage()
        {
            DomainCASelectionView view = new DomainCASelectionView();
            DomainCASelectionPresenter presenter = new DomainCASelectionPresenter(view, notificationView, model);
            container.ShowWizardPage(presenter.PageName, presenter.PageDescription, view);
            return presenter;
        }

        ExecutePresenter DisplayExecutePage()
        {
            // The execute step pairs ExecutePresenter with ProgressView rather than an
            // Execute-named view.
            ProgressView view = new ProgressView();
            ExecutePresenter presenter = new ExecutePresenter(view, notificationView, model, container);
            container.ShowWizardPage(presenter.PageName, presenter.PageDescription, view);
            return presenter;
        }

        FinishPresenter DisplayFinishPage()
        {
            // Finish and FinishWithError are separate identifiers; which one is requested is
            // decided by the caller, not here.
            FinishView view = new FinishView();
            FinishPresenter presenter = new FinishPresenter(view, notificationView, model);
            container.ShowWizardPage(presenter.PageName, presenter.PageDescription, view);
            return presenter;
        }

        FinishWithErrorsPresenter DisplayFinishWithErrorPage()
        {
            // FinishWithErrorsPresenter reads the cancel flag and exception from the model in its
            // constructor, so this page must be requested after the model holds the outcome.
            FinishWithErrorView view = new FinishWithErrorView();
            FinishWithErrorsPresenter presenter = new FinishWithErrorsPresenter(view, notificationView, model);
            container.ShowWizardPage(presenter.PageName, presenter.PageDescription, view);
            return presenter;
        }



    }
}
