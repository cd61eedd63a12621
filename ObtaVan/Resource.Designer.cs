namespace ObtaVan {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // Wurde von der StronglyTypedResourceBuilder-Klasse automatisch generiert
    // -Klasse über ein Tool wie ResGen oder Visual Studio automatisch generiert.
    // Um einen Member hinzuzufügen oder zu entfernen, bearbeiten Sie die .ResX-Datei und führen Sie dann ResGen
    // mit der Option /str erneut aus, oder Sie erstellen Ihr VS-Projekt neu.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource() {
        }
        
        /// <summary>
        ///   Gibt die zwischengespeicherte ResourceManager-Instanz zurück, die von dieser Klasse verwendet wird.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ObtaVan.Resource", typeof(ObtaVan.Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Überschreibt die CurrentUICulture-Eigenschaft des aktuellen Threads für alle
        ///   Ressourcenzuordnungen, die diese stark typisierte Ressourcenklasse verwenden.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Cancel ähnelt.
        /// </summary>
        public static string btCancel {
            get {
                return ResourceManager.GetString("btCancel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die OK ähnelt.
        /// </summary>
        public static string btOK {
            get {
                return ResourceManager.GetString("btOK", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Page Range ähnelt.
        /// </summary>
        public static string gbRange {
            get {
                return ResourceManager.GetString("gbRange", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Save As ähnelt.
        /// </summary>
        public static string gbSaveAs {
            get {
                return ResourceManager.GetString("gbSaveAs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die english ähnelt.
        /// </summary>
        public static string General_LanguageName {
            get {
                return ResourceManager.GetString("General_LanguageName", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die The document can not be displayed. ähnelt.
        /// </summary>
        public static string lblDocumentCanNotBeDisplayed {
            get {
                return ResourceManager.GetString("lblDocumentCanNotBeDisplayed", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Document will be display by default application ähnelt.
        /// </summary>
        public static string lblOpenWithDefaultApplication {
            get {
                return ResourceManager.GetString("lblOpenWithDefaultApplication", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die from ähnelt.
        /// </summary>
        public static string lblPageFrom {
            get {
                return ResourceManager.GetString("lblPageFrom", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die to ähnelt.
        /// </summary>
        public static string lblPageTo {
            get {
                return ResourceManager.GetString("lblPageTo", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Send as E-Mail ähnelt.
        /// </summary>
        public static string lblSaveDialogCaption_Email {
            get {
                return ResourceManager.GetString("lblSaveDialogCaption_Email", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Save As ähnelt.
        /// </summary>
        public static string lblSaveDialogCaption_Save {
            get {
                return ResourceManager.GetString("lblSaveDialogCaption_Save", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Some file could not be printed. ähnelt.
        /// </summary>
        public static string lblSomeFilesCouldNotBePrinted {
            get {
                return ResourceManager.GetString("lblSomeFilesCouldNotBePrinted", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;Edit ähnelt.
        /// </summary>
        public static string miEdit {
            get {
                return ResourceManager.GetString("miEdit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Cop&amp;y ähnelt.
        /// </summary>
        public static string miEditCopy {
            get {
                return ResourceManager.GetString("miEditCopy", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Cu&amp;t ähnelt.
        /// </summary>
        public static string miEditCut {
            get {
                return ResourceManager.GetString("miEditCut", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;Paste ähnelt.
        /// </summary>
        public static string miEditPaste {
            get {
                return ResourceManager.GetString("miEditPaste", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;File ähnelt.
        /// </summary>
        public static string miFile {
            get {
                return ResourceManager.GetString("miFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Clos&amp;e ähnelt.
        /// </summary>
        public static string miFileClose {
            get {
                return ResourceManager.GetString("miFileClose", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Se&amp;nd as E-Mail ähnelt.
        /// </summary>
        public static string miFileEMail {
            get {
                return ResourceManager.GetString("miFileEMail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die E&amp;xit ähnelt.
        /// </summary>
        public static string miFileExit {
            get {
                return ResourceManager.GetString("miFileExit", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die open... ähnelt.
        /// </summary>
        public static string miFileOpen {
            get {
                return ResourceManager.GetString("miFileOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die open folder... ähnelt.
        /// </summary>
        public static string miFileOpenFolder {
            get {
                return ResourceManager.GetString("miFileOpenFolder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die open from server... ähnelt.
        /// </summary>
        public static string miFileOpenServer {
            get {
                return ResourceManager.GetString("miFileOpenServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die prin&amp;t... ähnelt.
        /// </summary>
        public static string miFilePrint {
            get {
                return ResourceManager.GetString("miFilePrint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Sa&amp;ve as ähnelt.
        /// </summary>
        public static string miFileSaveAs {
            get {
                return ResourceManager.GetString("miFileSaveAs", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;Help ähnelt.
        /// </summary>
        public static string miHelp {
            get {
                return ResourceManager.GetString("miHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;About ähnelt.
        /// </summary>
        public static string miHelpAbout {
            get {
                return ResourceManager.GetString("miHelpAbout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die He&amp;lp... ähnelt.
        /// </summary>
        public static string miHelpHelp {
            get {
                return ResourceManager.GetString("miHelpHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;Language... ähnelt.
        /// </summary>
        public static string miHelpLanguage {
            get {
                return ResourceManager.GetString("miHelpLanguage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;Page ähnelt.
        /// </summary>
        public static string miPage {
            get {
                return ResourceManager.GetString("miPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Send as E-&amp;Mail ähnelt.
        /// </summary>
        public static string miPageEMail {
            get {
                return ResourceManager.GetString("miPageEMail", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die F&amp;ind... ähnelt.
        /// </summary>
        public static string miPageFind {
            get {
                return ResourceManager.GetString("miPageFind", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Firs&amp;t Page ähnelt.
        /// </summary>
        public static string miPageFirst {
            get {
                return ResourceManager.GetString("miPageFirst", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;Last Page ähnelt.
        /// </summary>
        public static string miPageLast {
            get {
                return ResourceManager.GetString("miPageLast", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Nex&amp;t Page ähnelt.
        /// </summary>
        public static string miPageNext {
            get {
                return ResourceManager.GetString("miPageNext", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Open in standard application... ähnelt.
        /// </summary>
        public static string miPageOpen {
            get {
                return ResourceManager.GetString("miPageOpen", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Pre&amp;vious Page ähnelt.
        /// </summary>
        public static string miPagePrevious {
            get {
                return ResourceManager.GetString("miPagePrevious", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;Print... ähnelt.
        /// </summary>
        public static string miPagePrint {
            get {
                return ResourceManager.GetString("miPagePrint", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Pro&amp;perties... ähnelt.
        /// </summary>
        public static string miPageProperties {
            get {
                return ResourceManager.GetString("miPageProperties", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Sa&amp;ve as... ähnelt.
        /// </summary>
        public static string miPageSave {
            get {
                return ResourceManager.GetString("miPageSave", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;View ähnelt.
        /// </summary>
        public static string miView {
            get {
                return ResourceManager.GetString("miView", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Page &amp;only ähnelt.
        /// </summary>
        public static string miViewPage {
            get {
                return ResourceManager.GetString("miViewPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Page an&amp;d thumbnails ähnelt.
        /// </summary>
        public static string miViewPageAndThumbnails {
            get {
                return ResourceManager.GetString("miViewPageAndThumbnails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;Thumbnails only ähnelt.
        /// </summary>
        public static string miViewThumbnails {
            get {
                return ResourceManager.GetString("miViewThumbnails", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;Open page... ähnelt.
        /// </summary>
        public static string popThumbsOpenPage {
            get {
                return ResourceManager.GetString("popThumbsOpenPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die &amp;Print page... ähnelt.
        /// </summary>
        public static string popThumbsPrintPage {
            get {
                return ResourceManager.GetString("popThumbsPrintPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Pro&amp;perties... ähnelt.
        /// </summary>
        public static string popThumbsPropertiesPage {
            get {
                return ResourceManager.GetString("popThumbsPropertiesPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Sa&amp;ve page as... ähnelt.
        /// </summary>
        public static string popThumbsSavePage {
            get {
                return ResourceManager.GetString("popThumbsSavePage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die All pages ähnelt.
        /// </summary>
        public static string rbRangeAllFiles {
            get {
                return ResourceManager.GetString("rbRangeAllFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Selected pages ähnelt.
        /// </summary>
        public static string rbRangeSelectedFiles {
            get {
                return ResourceManager.GetString("rbRangeSelectedFiles", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die as CAB ähnelt.
        /// </summary>
        public static string rbSendAsCab {
            get {
                return ResourceManager.GetString("rbSendAsCab", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Default ähnelt.
        /// </summary>
        public static string rbSendAsDefault {
            get {
                return ResourceManager.GetString("rbSendAsDefault", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die as ZIP-archive ähnelt.
        /// </summary>
        public static string rbSendAsZip {
            get {
                return ResourceManager.GetString("rbSendAsZip", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Send open file as E-Mail ähnelt.
        /// </summary>
        public static string tbEMailFile {
            get {
                return ResourceManager.GetString("tbEMailFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Send selected page(s) as E-Mail ähnelt.
        /// </summary>
        public static string tbEMailPage {
            get {
                return ResourceManager.GetString("tbEMailPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die About... ähnelt.
        /// </summary>
        public static string tbHelpAbout {
            get {
                return ResourceManager.GetString("tbHelpAbout", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Help... ähnelt.
        /// </summary>
        public static string tbHelpHelp {
            get {
                return ResourceManager.GetString("tbHelpHelp", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Language... ähnelt.
        /// </summary>
        public static string tbHelpLanguage {
            get {
                return ResourceManager.GetString("tbHelpLanguage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Open local file... ähnelt.
        /// </summary>
        public static string tbOpenFile {
            get {
                return ResourceManager.GetString("tbOpenFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Open local folder... ähnelt.
        /// </summary>
        public static string tbOpenFolder {
            get {
                return ResourceManager.GetString("tbOpenFolder", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Open file from server... ähnelt.
        /// </summary>
        public static string tbOpenServer {
            get {
                return ResourceManager.GetString("tbOpenServer", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die each 0.1 second ähnelt.
        /// </summary>
        public static string tbPageAutoNext01sec {
            get {
                return ResourceManager.GetString("tbPageAutoNext01sec", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die each 0.25 second ähnelt.
        /// </summary>
        public static string tbPageAutoNext025sec {
            get {
                return ResourceManager.GetString("tbPageAutoNext025sec", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die each 0.5 second ähnelt.
        /// </summary>
        public static string tbPageAutoNext05sec {
            get {
                return ResourceManager.GetString("tbPageAutoNext05sec", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die each 0.75 second ähnelt.
        /// </summary>
        public static string tbPageAutoNext075sec {
            get {
                return ResourceManager.GetString("tbPageAutoNext075sec", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die each 1.5 seconds ähnelt.
        /// </summary>
        public static string tbPageAutoNext15sec {
            get {
                return ResourceManager.GetString("tbPageAutoNext15sec", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die each second ähnelt.
        /// </summary>
        public static string tbPageAutoNext1sec {
            get {
                return ResourceManager.GetString("tbPageAutoNext1sec", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die each 5 seconds ähnelt.
        /// </summary>
        public static string tbPageAutoNext5sec {
            get {
                return ResourceManager.GetString("tbPageAutoNext5sec", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die loop ähnelt.
        /// </summary>
        public static string tbPageAutoNextLoop {
            get {
                return ResourceManager.GetString("tbPageAutoNextLoop", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Print all pages ähnelt.
        /// </summary>
        public static string tbPrintFile {
            get {
                return ResourceManager.GetString("tbPrintFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Print selected page(s) ähnelt.
        /// </summary>
        public static string tbPrintPage {
            get {
                return ResourceManager.GetString("tbPrintPage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Save all pages as... ähnelt.
        /// </summary>
        public static string tbSaveFile {
            get {
                return ResourceManager.GetString("tbSaveFile", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Sucht eine lokalisierte Zeichenfolge, die Save selected page(s) as... ähnelt.
        /// </summary>
        public static string tbSavePage {
            get {
                return ResourceManager.GetString("tbSavePage", resourceCulture);
            }
        }
    }
}
