/*
 * Declares the contracts for a multi-page certificate wizard: enums naming the ways to obtain a
 * certificate, the pages and the finish messages, plus view, presenter and model interfaces. Every
 * page view extends IWizardPageView, so the wizard view can display any of them through
 * ShowWizardPage, using the page name and description a presenter supplies. Presenters expose
 * async Load, Validate, SaveState and Cancel steps. The wizard view raises RequestNext,
 * RequestBack and RequestCancel events and takes write-only button state.
 */
using CERTENROLLLib;
using ProxyCertificateWizard;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace CERTENROLLLib 
{ 
  /// <summary>
  /// TypeIdentifier marks this local enum as equivalent to the enrollment type library's enum with
  /// the same GUID and name, so its values can be passed to that library without a primary interop
  /// assembly.
  /// </summary>
  [TypeIdentifier("728ab348-217d-11da-b2a4-000e7bbb2b09", "CERTENROLLLib.X500NameFlags")] 
  public enum X500NameFlags 
  { 
    XCN_CERT_NAME_STR_NONE = 0, 
    XCN_CERT_SIMPLE_NAME_STR = 1, 
    XCN_CERT_OID_NAME_STR = 2, 
    XCN_CERT_X500_NAME_STR = 3, 
    XCN_CERT_XML_NAME_STR = 4, 
    /// <summary>
    /// The values from here on are high-order bit flags that are OR-ed with one of the format
    /// values 0 to 4. For example, 3 | 1073741824 gives 1073741827, which is X500 format with
    /// semicolon separators.
    /// </summary>
    XCN_CERT_NAME_STR_SEMICOLON_FLAG = 1073741824, 
    XCN_CERT_NAME_STR_NO_PLUS_FLAG = 536870912, 
    XCN_CERT_NAME_STR_NO_QUOTING_FLAG = 268435456, 
    XCN_CERT_NAME_STR_CRLF_FLAG = 134217728, 
    XCN_CERT_NAME_STR_COMMA_FLAG = 67108864, 
    XCN_CERT_NAME_STR_REVERSE_FLAG = 33554432, 
    XCN_CERT_NAME_STR_FORWARD_FLAG = 16777216, 
    /// <summary>
    /// Combines the three separator flags: 1073741824 (semicolon) + 134217728 (CRLF) + 67108864
    /// (comma) = 1275068416.
    /// </summary>
    XCN_CERT_NAME_STR_AMBIGUOUS_SEPARATOR_FLAGS = 1275068416, 
    XCN_CERT_NAME_STR_DISABLE_IE4_UTF8_FLAG = 65536, 
    XCN_CERT_NAME_STR_ENABLE_T61_UNICODE_FLAG = 131072, 
    XCN_CERT_NAME_STR_ENABLE_UTF8_UNICODE_FLAG = 262144, 
    XCN_CERT_NAME_STR_FORCE_UTF8_DIR_STR_FLAG = 524288, 
    XCN_CERT_NAME_STR_DISABLE_UTF8_DIR_STR_FLAG = 1048576, 
    XCN_CERT_NAME_STR_ENABLE_PUNYCODE_FLAG = 2097152, 
    XCN_CERT_NAME_STR_DS_ESCAPED = 8388608, 
  } 
} 
namespace ProxyCertificateWizard 
{ 
  /// <summary>
  /// ITypeSelectionView lists these values as AvailableTypes and reports the chosen one; each value
  /// has a matching FinishMessageType entry.
  /// </summary>
  public enum CertificateGenerationTypeEnum 
  { 
    SelfSigned, 
    DomainCA, 
    Import, 
  } 

  public enum FinishMessageType 
  { 
    SelfSignedComplete, 
    DomainCAComplete, 
    ImportComplete, 
  } 

  /// <summary>
  /// CommonNameIsReadOnly can be set to lock the common name while the other subject fields stay
  /// editable.
  /// </summary>
  public interface IDomainCAInformationView : IWizardPageView 
  { 
    string CommonName { get; set; } 
    bool CommonNameIsReadOnly { get; set; } 
    string FriendlyName { get; set; } 
    string Organization { get; set; } 
    string OrganizationalUnit { get; set; } 
    string City { get; set; } 
    string State { get; set; } 
    string Country { get; set; } 
  } 

  interface IDomainCASelectionView : IWizardPageView 
  { 
    List<string> Templates { set; } 
    string SelectedTemplate { get; set; } 
    string CAName { set; } 
  } 

  public interface IFinishView : IWizardPageView 
  { 
    FinishMessageType FinishMessage { set; } 
  } 

  public interface IFinishWithErrorView : IWizardPageView 
  { 
    bool WizardWasCanceled { set; } 
    string ErrorMessage { set; } 
  } 

  interface IImportCertificateSelectFileView : IWizardPageView 
  { 
    string CertificateFilename { get; set; } 
    string CertificatePassword { get; set; } 
  } 

  /// <summary>
  /// Shared by every page and by the wizard view, which lets each show errors, prompts and busy
  /// messages. One busy-message overload takes a cancel callback, and one ShowError overload
  /// returns an int result for the chosen buttons.
  /// </summary>
  public interface INotificationView 
  { 
    void SetAcceptButton(System.Windows.Forms.Button acceptButton); 
    void ShowError(Exception Exc); 
    void ShowError(string ErrorMessage, params object[] Args); 
    int ShowError(System.Windows.Forms.MessageBoxButtons MBButtons, System.Windows.Forms.MessageBoxIcon MBIcon, string ErrorMessage, params object[] Args); 
    void ShowBusyMessage(string MessageFmt, params object[] Args); 
    void ShowBusyMessage(Action CancelHandler, string MessageFmt, params object[] Args); 
    void HideBusyMessage(); 
    System.Windows.Forms.DialogResult UserPrompt(string Message, string Caption, System.Windows.Forms.MessageBoxButtons MBButtons, System.Windows.Forms.MessageBoxIcon MBIcon); 
    IntPtr WindowHandle { get; } 
  } 

  public interface IProgressView : IWizardPageView 
  { 
    string Message { set; } 
    int Progress { set; } 
    bool IsMarquee { set; } 
  } 

  public interface ISelfSignedInformationView : IWizardPageView 
  { 
    string CommonName { get; set; } 
    bool CommonNameIsReadOnly { get; set; } 
    string FriendlyName { get; set; } 
  } 

  public interface ITypeSelectionView : IWizardPageView 
  { 
    CertificateGenerationTypeEnum CertificateGenerationType { get; set; } 
    List<CertificateGenerationTypeEnum> AvailableTypes { set; } 
  } 

  public interface IView 
  { 
    INotificationView NotificationView { get; } 
  } 

  /// <summary>
  /// Holds the run's outcome: whether the user canceled and any installation exception. These match
  /// the WizardWasCanceled and ErrorMessage setters on IFinishWithErrorView.
  /// </summary>
  public interface IWizardModel 
  { 
    bool WizardWasCanceled { get; set; } 
    Exception InstallationException { get; set; } 
  } 

  public interface IWizardPageView 
  { 
    object NativeUIObject { get; } 
    INotificationView NotificationView { get; } 
    void EnableUI(bool Enable); 
    void ResetDefaultFocus(); 
  } 

  /// <summary>
  /// Each step returns a Task, so page loading, validation and saving can run without blocking the
  /// UI thread.
  /// </summary>
  public interface IWizardPresenter 
  { 
    Task Load(); 
    Task Validate(); 
    Task SaveState(); 
    string PageName { get; } 
    string PageDescription { get; } 
    Task Cancel(); 
  } 

  /// <summary>
  /// The button-state properties are set-only, so the presenter side pushes state into the view and
  /// never reads it back.
  /// </summary>
  public interface IWizardView : IView 
  { 
    event EventHandler RequestNext; 
    event EventHandler RequestBack; 
    event EventHandler RequestCancel; 
    bool NextEnabled { set; } 
    bool BackEnabled { set; } 
    bool CancelIsClose { set; } 
    string NextButtonLabel { set; } 
    void ShowWizardPage(string PageName, string PageDescription, IWizardPageView WizardPage); 
  } 

  public enum PopupPages 
  { 
    SqlDatabasePicker, 
    SqlServerPicker, 
  } 

  /// <summary>
  /// Lists every page the wizard can show, including the Execute step and two finish pages for
  /// success and for error or cancel.
  /// </summary>
  public enum WizardPages 
  { 
    TypeSelection, 
    SelfSignedInformation, 
    ImportCertificateSelectView, 
    DomainCAInformation, 
    DomainCASelection, 
    Execute, 
    Finish, 
    FinishWithError, 
  } 
} 
