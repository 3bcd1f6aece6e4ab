namespace Startnet.languages {
    /// <summary>
    ///   ローカライズされた文字列などを検索する、厳密に型指定されたリソース クラスです。
    /// </summary>
    // このクラスは StronglyTypedResourceBuilder クラスが ResGen
    // または Visual Studio のようなツールを使用して自動生成されました。
    // メンバーを追加または削除するには、.ResX ファイルを編集して、/str オプションと共に
    // ResGen を実行し直すか、または VS プロジェクトをビルドし直します。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class ja_JP {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal ja_JP() {
        }
        
        /// <summary>
        ///   このクラスで使用されているキャッシュされた ResourceManager インスタンスを返します。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Startnet.languages.ja-JP", typeof(ja_JP).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   厳密に型指定されたこのリソース クラスを使用して、すべての検索リソースの現在のスレッドの CurrentUICulture
        ///   プロパティをオーバーライドします。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string applyImage_apply {
            get {
                return ResourceManager.GetString("applyImage_apply", resourceCulture);
            }
        }
        
        internal static string applyImage_apply_no {
            get {
                return ResourceManager.GetString("applyImage_apply_no", resourceCulture);
            }
        }
        
        internal static string applyImage_apply_no_1392 {
            get {
                return ResourceManager.GetString("applyImage_apply_no_1392", resourceCulture);
            }
        }
        
        internal static string applyImage_backupImage {
            get {
                return ResourceManager.GetString("applyImage_backupImage", resourceCulture);
            }
        }
        
        internal static string applyImage_backupImage_no {
            get {
                return ResourceManager.GetString("applyImage_backupImage_no", resourceCulture);
            }
        }
        
        internal static string applyImage_backupPPKG {
            get {
                return ResourceManager.GetString("applyImage_backupPPKG", resourceCulture);
            }
        }
        
        internal static string applyImage_backupRE {
            get {
                return ResourceManager.GetString("applyImage_backupRE", resourceCulture);
            }
        }
        
        internal static string applyImage_backupRE_no {
            get {
                return ResourceManager.GetString("applyImage_backupRE_no", resourceCulture);
            }
        }
        
        internal static string applyImage_backupRE_noFile {
            get {
                return ResourceManager.GetString("applyImage_backupRE_noFile", resourceCulture);
            }
        }
        
        internal static string applyImage_cleanOsPartition {
            get {
                return ResourceManager.GetString("applyImage_cleanOsPartition", resourceCulture);
            }
        }
        
        internal static string applyImage_complete {
            get {
                return ResourceManager.GetString("applyImage_complete", resourceCulture);
            }
        }
        
        internal static string applyImage_createFolders {
            get {
                return ResourceManager.GetString("applyImage_createFolders", resourceCulture);
            }
        }
        
        internal static string applyImage_createPartitions {
            get {
                return ResourceManager.GetString("applyImage_createPartitions", resourceCulture);
            }
        }
        
        internal static string applyImage_createPartitions_listVol {
            get {
                return ResourceManager.GetString("applyImage_createPartitions_listVol", resourceCulture);
            }
        }
        
        internal static string applyImage_createPartitions_no {
            get {
                return ResourceManager.GetString("applyImage_createPartitions_no", resourceCulture);
            }
        }
        
        internal static string applyImage_createTxt_errorDsize {
            get {
                return ResourceManager.GetString("applyImage_createTxt_errorDsize", resourceCulture);
            }
        }
        
        internal static string applyImage_createTxt_noCsize {
            get {
                return ResourceManager.GetString("applyImage_createTxt_noCsize", resourceCulture);
            }
        }
        
        internal static string applyImage_deleteBCD_no {
            get {
                return ResourceManager.GetString("applyImage_deleteBCD_no", resourceCulture);
            }
        }
        
        internal static string applyImage_deleteDualOSPar_no {
            get {
                return ResourceManager.GetString("applyImage_deleteDualOSPar_no", resourceCulture);
            }
        }
        
        internal static string applyImage_formatDisk {
            get {
                return ResourceManager.GetString("applyImage_formatDisk", resourceCulture);
            }
        }
        
        internal static string applyImage_formatDisk_no {
            get {
                return ResourceManager.GetString("applyImage_formatDisk_no", resourceCulture);
            }
        }
        
        internal static string applyImage_formatDisk_yes {
            get {
                return ResourceManager.GetString("applyImage_formatDisk_yes", resourceCulture);
            }
        }
        
        internal static string applyImage_hideAndroidpartition {
            get {
                return ResourceManager.GetString("applyImage_hideAndroidpartition", resourceCulture);
            }
        }
        
        internal static string applyImage_hideAndroidpartition_no {
            get {
                return ResourceManager.GetString("applyImage_hideAndroidpartition_no", resourceCulture);
            }
        }
        
        internal static string applyImage_invalidImage {
            get {
                return ResourceManager.GetString("applyImage_invalidImage", resourceCulture);
            }
        }
        
        internal static string applyImage_listImageIntlInfo {
            get {
                return ResourceManager.GetString("applyImage_listImageIntlInfo", resourceCulture);
            }
        }
        
        internal static string applyImage_mapImage {
            get {
                return ResourceManager.GetString("applyImage_mapImage", resourceCulture);
            }
        }
        
        internal static string applyImage_mapImage_no {
            get {
                return ResourceManager.GetString("applyImage_mapImage_no", resourceCulture);
            }
        }
        
        internal static string applyImage_onekeyRec_getEsp_no {
            get {
                return ResourceManager.GetString("applyImage_onekeyRec_getEsp_no", resourceCulture);
            }
        }
        
        internal static string applyImage_onekeyRecBCD_no {
            get {
                return ResourceManager.GetString("applyImage_onekeyRecBCD_no", resourceCulture);
            }
        }
        
        internal static string applyImage_reboot {
            get {
                return ResourceManager.GetString("applyImage_reboot", resourceCulture);
            }
        }
        
        internal static string applyImage_rebootAfterPullOutUSBkey {
            get {
                return ResourceManager.GetString("applyImage_rebootAfterPullOutUSBkey", resourceCulture);
            }
        }
        
        internal static string applyImage_runCapture {
            get {
                return ResourceManager.GetString("applyImage_runCapture", resourceCulture);
            }
        }
        
        internal static string applyImage_runUserScript {
            get {
                return ResourceManager.GetString("applyImage_runUserScript", resourceCulture);
            }
        }
        
        internal static string applyImage_setBootEnv {
            get {
                return ResourceManager.GetString("applyImage_setBootEnv", resourceCulture);
            }
        }
        
        internal static string applyImage_setBootEnv_no {
            get {
                return ResourceManager.GetString("applyImage_setBootEnv_no", resourceCulture);
            }
        }
        
        internal static string applyImage_setOnekeyRecEnv {
            get {
                return ResourceManager.GetString("applyImage_setOnekeyRecEnv", resourceCulture);
            }
        }
        
        internal static string applyImage_setOnekeyRecEnv_no {
            get {
                return ResourceManager.GetString("applyImage_setOnekeyRecEnv_no", resourceCulture);
            }
        }
        
        internal static string applyImage_setRecEnv_no {
            get {
                return ResourceManager.GetString("applyImage_setRecEnv_no", resourceCulture);
            }
        }
        
        internal static string applyImage_siloedPackage {
            get {
                return ResourceManager.GetString("applyImage_siloedPackage", resourceCulture);
            }
        }
        
        internal static string applyImage_siloedPackage_no {
            get {
                return ResourceManager.GetString("applyImage_siloedPackage_no", resourceCulture);
            }
        }
        
        internal static string applyImage_singleInstance {
            get {
                return ResourceManager.GetString("applyImage_singleInstance", resourceCulture);
            }
        }
        
        internal static string applyImage_singleInstance_no {
            get {
                return ResourceManager.GetString("applyImage_singleInstance_no", resourceCulture);
            }
        }
        
        internal static string applyImage_sourceComplete {
            get {
                return ResourceManager.GetString("applyImage_sourceComplete", resourceCulture);
            }
        }
        
        internal static string captureImage_backupPBR {
            get {
                return ResourceManager.GetString("captureImage_backupPBR", resourceCulture);
            }
        }
        
        internal static string captureImage_capture {
            get {
                return ResourceManager.GetString("captureImage_capture", resourceCulture);
            }
        }
        
        internal static string captureImage_capture_no {
            get {
                return ResourceManager.GetString("captureImage_capture_no", resourceCulture);
            }
        }
        
        internal static string captureImage_complete {
            get {
                return ResourceManager.GetString("captureImage_complete", resourceCulture);
            }
        }
        
        internal static string captureImage_modifyBCD {
            get {
                return ResourceManager.GetString("captureImage_modifyBCD", resourceCulture);
            }
        }
        
        internal static string captureImage_modifyBCD_no {
            get {
                return ResourceManager.GetString("captureImage_modifyBCD_no", resourceCulture);
            }
        }
        
        internal static string captureImage_moveSpp {
            get {
                return ResourceManager.GetString("captureImage_moveSpp", resourceCulture);
            }
        }
        
        internal static string captureImage_moveWinre {
            get {
                return ResourceManager.GetString("captureImage_moveWinre", resourceCulture);
            }
        }
        
        internal static string captureImage_reAssign {
            get {
                return ResourceManager.GetString("captureImage_reAssign", resourceCulture);
            }
        }
        
        internal static string captureImage_renameRE_no {
            get {
                return ResourceManager.GetString("captureImage_renameRE_no", resourceCulture);
            }
        }
        
        internal static string captureImage_system_no {
            get {
                return ResourceManager.GetString("captureImage_system_no", resourceCulture);
            }
        }
        
        internal static string captureImage_updateUnattend {
            get {
                return ResourceManager.GetString("captureImage_updateUnattend", resourceCulture);
            }
        }
        
        internal static string captureImage_updateUnattend_no {
            get {
                return ResourceManager.GetString("captureImage_updateUnattend_no", resourceCulture);
            }
        }
        
        internal static string initDisk_noDisk {
            get {
                return ResourceManager.GetString("initDisk_noDisk", resourceCulture);
            }
        }
        
        internal static string initDisk_selected {
            get {
                return ResourceManager.GetString("initDisk_selected", resourceCulture);
            }
        }
        
        internal static string initStorage_getUSBKey {
            get {
                return ResourceManager.GetString("initStorage_getUSBKey", resourceCulture);
            }
        }
        
        internal static string initStorage_getWDS {
            get {
                return ResourceManager.GetString("initStorage_getWDS", resourceCulture);
            }
        }
        
        internal static string initStorage_noUSBKey {
            get {
                return ResourceManager.GetString("initStorage_noUSBKey", resourceCulture);
            }
        }
        
        internal static string initStorage_noUSBKeyImages {
            get {
                return ResourceManager.GetString("initStorage_noUSBKeyImages", resourceCulture);
            }
        }
        
        internal static string initStorage_noWDS {
            get {
                return ResourceManager.GetString("initStorage_noWDS", resourceCulture);
            }
        }
        
        internal static string initStorage_noWDSImages {
            get {
                return ResourceManager.GetString("initStorage_noWDSImages", resourceCulture);
            }
        }
        
        internal static string initStorage_selected {
            get {
                return ResourceManager.GetString("initStorage_selected", resourceCulture);
            }
        }
        
        internal static string msg_confirmCapture {
            get {
                return ResourceManager.GetString("msg_confirmCapture", resourceCulture);
            }
        }
        
        internal static string msg_confirmRecall {
            get {
                return ResourceManager.GetString("msg_confirmRecall", resourceCulture);
            }
        }
        
        internal static string msg_confirmShutdown {
            get {
                return ResourceManager.GetString("msg_confirmShutdown", resourceCulture);
            }
        }
        
        internal static string msg_onlyForPE {
            get {
                return ResourceManager.GetString("msg_onlyForPE", resourceCulture);
            }
        }
        
        internal static string msg_title {
            get {
                return ResourceManager.GetString("msg_title", resourceCulture);
            }
        }
        
        internal static string share_backup_no {
            get {
                return ResourceManager.GetString("share_backup_no", resourceCulture);
            }
        }
        
        internal static string share_checkImageVersion {
            get {
                return ResourceManager.GetString("share_checkImageVersion", resourceCulture);
            }
        }
        
        internal static string share_checkImageVersion_no {
            get {
                return ResourceManager.GetString("share_checkImageVersion_no", resourceCulture);
            }
        }
        
        internal static string share_checkPEArch {
            get {
                return ResourceManager.GetString("share_checkPEArch", resourceCulture);
            }
        }
        
        internal static string share_copy {
            get {
                return ResourceManager.GetString("share_copy", resourceCulture);
            }
        }
        
        internal static string share_copy_no {
            get {
                return ResourceManager.GetString("share_copy_no", resourceCulture);
            }
        }
        
        internal static string share_create {
            get {
                return ResourceManager.GetString("share_create", resourceCulture);
            }
        }
        
        internal static string share_create_no {
            get {
                return ResourceManager.GetString("share_create_no", resourceCulture);
            }
        }
        
        internal static string share_delete_no {
            get {
                return ResourceManager.GetString("share_delete_no", resourceCulture);
            }
        }
        
        internal static string share_extract {
            get {
                return ResourceManager.GetString("share_extract", resourceCulture);
            }
        }
        
        internal static string share_found_no {
            get {
                return ResourceManager.GetString("share_found_no", resourceCulture);
            }
        }
        
        internal static string share_installDrivers {
            get {
                return ResourceManager.GetString("share_installDrivers", resourceCulture);
            }
        }
        
        internal static string share_installDrivers_no {
            get {
                return ResourceManager.GetString("share_installDrivers_no", resourceCulture);
            }
        }
        
        internal static string share_retry {
            get {
                return ResourceManager.GetString("share_retry", resourceCulture);
            }
        }
        
        internal static string share_runDiskpart_no {
            get {
                return ResourceManager.GetString("share_runDiskpart_no", resourceCulture);
            }
        }
        
        internal static string share_shutdown {
            get {
                return ResourceManager.GetString("share_shutdown", resourceCulture);
            }
        }
        
        internal static string share_skip {
            get {
                return ResourceManager.GetString("share_skip", resourceCulture);
            }
        }
        
        internal static string share_systemDriveletter {
            get {
                return ResourceManager.GetString("share_systemDriveletter", resourceCulture);
            }
        }
        
        internal static string ui_btnCaptureImage {
            get {
                return ResourceManager.GetString("ui_btnCaptureImage", resourceCulture);
            }
        }
        
        internal static string ui_btnReboot {
            get {
                return ResourceManager.GetString("ui_btnReboot", resourceCulture);
            }
        }
        
        internal static string ui_btnReCall {
            get {
                return ResourceManager.GetString("ui_btnReCall", resourceCulture);
            }
        }
        
        internal static string ui_btnRunCmd {
            get {
                return ResourceManager.GetString("ui_btnRunCmd", resourceCulture);
            }
        }
        
        internal static string ui_btnShutdown {
            get {
                return ResourceManager.GetString("ui_btnShutdown", resourceCulture);
            }
        }
        
        internal static string ui_cbCName {
            get {
                return ResourceManager.GetString("ui_cbCName", resourceCulture);
            }
        }
        
        internal static string ui_cbCreateMultiPar {
            get {
                return ResourceManager.GetString("ui_cbCreateMultiPar", resourceCulture);
            }
        }
        
        internal static string ui_cbCSize {
            get {
                return ResourceManager.GetString("ui_cbCSize", resourceCulture);
            }
        }
        
        internal static string ui_cbDName {
            get {
                return ResourceManager.GetString("ui_cbDName", resourceCulture);
            }
        }
        
        internal static string ui_cbFormatDisk {
            get {
                return ResourceManager.GetString("ui_cbFormatDisk", resourceCulture);
            }
        }
        
        internal static string ui_cbFormatDisk_low {
            get {
                return ResourceManager.GetString("ui_cbFormatDisk_low", resourceCulture);
            }
        }
        
        internal static string ui_cbOneKeyRec {
            get {
                return ResourceManager.GetString("ui_cbOneKeyRec", resourceCulture);
            }
        }
        
        internal static string ui_cbPbrSize {
            get {
                return ResourceManager.GetString("ui_cbPbrSize", resourceCulture);
            }
        }
        
        internal static string ui_cbReBuiltOs {
            get {
                return ResourceManager.GetString("ui_cbReBuiltOs", resourceCulture);
            }
        }
        
        internal static string ui_cbRecName {
            get {
                return ResourceManager.GetString("ui_cbRecName", resourceCulture);
            }
        }
        
        internal static string ui_cbRecPath {
            get {
                return ResourceManager.GetString("ui_cbRecPath", resourceCulture);
            }
        }
        
        internal static string ui_gbBiosVendor {
            get {
                return ResourceManager.GetString("ui_gbBiosVendor", resourceCulture);
            }
        }
        
        internal static string ui_gbInboxDisk {
            get {
                return ResourceManager.GetString("ui_gbInboxDisk", resourceCulture);
            }
        }
        
        internal static string ui_gbOsSwitch {
            get {
                return ResourceManager.GetString("ui_gbOsSwitch", resourceCulture);
            }
        }
        
        internal static string ui_gbRight {
            get {
                return ResourceManager.GetString("ui_gbRight", resourceCulture);
            }
        }
        
        internal static string ui_lbTitle {
            get {
                return ResourceManager.GetString("ui_lbTitle", resourceCulture);
            }
        }
        
        internal static string ui_rbtnDualOS {
            get {
                return ResourceManager.GetString("ui_rbtnDualOS", resourceCulture);
            }
        }
        
        internal static string ui_rbtnOtherBios {
            get {
                return ResourceManager.GetString("ui_rbtnOtherBios", resourceCulture);
            }
        }
        
        internal static string ui_rbtnSingleOS {
            get {
                return ResourceManager.GetString("ui_rbtnSingleOS", resourceCulture);
            }
        }
    }
}
