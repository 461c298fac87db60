namespace BriroTro.Properties {
    /// <summary>
    ///   一個強類型的資源類別，用以查詢當地語系化的字串等等。
    /// </summary>
    // 這個類別是自動產生的，被 StronglyTypedResourceBuilder
    // 類別透過類似 ResGen 或 Visual Studio 的工具。
    // 若要加入或移除成員，請編輯您的 .ResX 檔，然後重新執行 ResGen
    // 際與 Visual Studio 共同重新建置您的 VS 專案。
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Strings {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Strings() {
        }
        
        /// <summary>
        ///   傳回這個類別使用的快取的 ResourceManager 執行個體。
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("BriroTro.Properties.Strings", typeof(Strings).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   覆寫目前執行緒的 CurrentUICulture 屬性，對象是
        ///   使用這個強類型的資源類別的所有資源查閱。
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
        ///   查詢類似 檢查電源線與網路線的連線是否正常。請嘗試重新啟動打印機。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_1_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_1_recoverySuggestion", resourceCulture);
            }
        }
 
        /// <summary>
        ///   查詢類似 未定義的錯誤。如果問題仍然存在，請聯繫您的供應商。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_10_description {
            get {
                return ResourceManager.GetString("DeviceError_10_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 如果問題仍然存在，請聯繫您的供應商。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_10_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_10_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 此錯誤表示打印機在執行過程中遇到未定義的錯誤 的當地語系化字串。
        /// </summary>
        public static string DeviceError_11_description {
            get {
                return ResourceManager.GetString("DeviceError_11_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請重啟打印機。如果問題仍然存在，請聯繫您的供應商。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_11_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_11_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 打印機碎紙刀卡住 的當地語系化字串。
        /// </summary>
        public static string DeviceError_12_description {
            get {
                return ResourceManager.GetString("DeviceError_12_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請檢查打印機內是否有卡紙或其他障礙物。如果問題仍然存在，請聯繫您的供應商。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_12_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_12_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 卷紙盒底座已鬆脫 的當地語系化字串。
        /// </summary>
        public static string DeviceError_13_description {
            get {
                return ResourceManager.GetString("DeviceError_13_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請將托盤上的卷紙盒底座重新接合至卷紙盒上。如果問題仍然存在，請聯繫您的供應商。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_13_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_13_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 由於打印機電源中斷或未知原因而導致列印工作失敗。已打印的任務會自動嘗試重新打印。請檢查已列印出的圖片是否正確沒有遺漏。（若無法確定已列印的編號，請全部重新打印一次。） 的當地語系化字串。
        /// </summary>
        public static string DeviceError_14_description {
            get {
                return ResourceManager.GetString("DeviceError_14_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 如果問題仍然存在，請聯繫您的供應商。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_14_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_14_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 打印機卷紙檢測器可能已損壞，導致印表機無法檢測卷紙狀態。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_15_description {
            get {
                return ResourceManager.GetString("DeviceError_15_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請重啟打印機。如果問題仍然存在，請聯繫您的供應商。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_15_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_15_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 校正時發生錯誤 的當地語系化字串。
        /// </summary>
        public static string DeviceError_16_description {
            get {
                return ResourceManager.GetString("DeviceError_16_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請移除打印機托盤上的膠卷，然後重新啟動打印機。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_16_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_16_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 未安裝打印機托盤 的當地語系化字串。
        /// </summary>
        public static string DeviceError_17_description {
            get {
                return ResourceManager.GetString("DeviceError_17_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請安裝並接上打印機托盤。如果問題仍然存在，請聯繫您的供應商。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_17_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_17_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 佩紙後 會檢查紙定位是否正常 的當地語系化字串。
        /// </summary>
        public static string DeviceError_18_description {
            get {
                return ResourceManager.GetString("DeviceError_18_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 1.請檢查供紙盒是否裝紙 方向是否正確？ 
        ///2.或 傳送位置是否存在超出紙張範圍的狀態，若仍然存在，聯繫供應商 的當地語系化字串。
        /// </summary>
        public static string DeviceError_18_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_18_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 內部目錄統計時發生錯誤 的當地語系化字串。
        /// </summary>
        public static string DeviceError_2_description {
            get {
                return ResourceManager.GetString("DeviceError_2_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請關閉打印機電源，並聯繫供應商。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_2_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_2_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 將 膠片捲 用紙膠帶固定在 膠片捲殼 上。或者 聯繫供應商 的當地語系化字串。
        /// </summary>
        public static string DeviceError_24_description {
            get {
                return ResourceManager.GetString("DeviceError_24_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 打印機轉印過程中出現錯誤 的當地語系化字串。
        /// </summary>
        public static string DeviceError_3_description {
            get {
                return ResourceManager.GetString("DeviceError_3_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請移除打印機托盤上的膠卷，然後重新啟動打印機。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_3_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_3_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 打印機的內部照片統計計數偵測發生故障 的當地語系化字串。
        /// </summary>
        public static string DeviceError_4_description {
            get {
                return ResourceManager.GetString("DeviceError_4_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請刪除並重新安裝打印機托盤。如果問題仍然存在，請聯繫您的供應商。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_4_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_4_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 無法送出紙膠捲。可能膠捲滾筒卡住。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_5_description {
            get {
                return ResourceManager.GetString("DeviceError_5_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請移除打印機托盤上的膠卷，然後重新啟動打印機。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_5_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_5_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 印表機中偵測到系統錯誤 的當地語系化字串。
        /// </summary>
        public static string DeviceError_6_description {
            get {
                return ResourceManager.GetString("DeviceError_6_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請移除打印機托盤上的膠卷，然後重新啟動打印機。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_6_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_6_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 打印機紙切割時發生錯誤 的當地語系化字串。
        /// </summary>
        public static string DeviceError_7_description {
            get {
                return ResourceManager.GetString("DeviceError_7_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請移除打印機托盤上的膠卷，然後重新啟動打印機。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_7_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_7_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 印表機內的供紙控制器發生錯誤 的當地語系化字串。
        /// </summary>
        public static string DeviceError_8_description {
            get {
                return ResourceManager.GetString("DeviceError_8_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請移除打印機托盤上的膠卷，然後重新啟動打印機。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_8_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_8_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 印表機中有錯誤、警告或資訊層級範圍內的機器彙總碼 的當地語系化字串。
        /// </summary>
        public static string DeviceError_9_description {
            get {
                return ResourceManager.GetString("DeviceError_9_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 請重啟打印機。如果問題仍然存在，請聯繫您的供應商。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_9_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_9_recoverySuggestion", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 打印機等待列印指令超時 的當地語系化字串。
        /// </summary>
        public static string DeviceError_Timeout_description {
            get {
                return ResourceManager.GetString("DeviceError_Timeout_description", resourceCulture);
            }
        }
        
        /// <summary>
        ///   查詢類似 打印機可能故障，請檢查打印機指示燈狀態，如果正常或稍微異常，則打印機已失聯，請關閉打印機或斷電後重試一次。 的當地語系化字串。
        /// </summary>
        public static string DeviceError_Timeout_recoverySuggestion {
            get {
                return ResourceManager.GetString("DeviceError_Timeout_recoverySuggestion", resourceCulture);
            }
        }
    }
}
