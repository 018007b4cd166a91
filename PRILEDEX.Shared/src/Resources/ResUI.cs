/*
 * Serves the app's user-interface text from the embedded ResUI resource table through static
 * string properties, each naming its own resource key. A read goes through GetString, which asks
 * the lazily created ResourceManager for that key in the current Culture and falls back to the key
 * name itself when nothing is found or the lookup throws. Culture is shared static state: until it
 * is assigned it follows CultureInfo.CurrentUICulture, and assigning a different object raises
 * CultureChanged so listeners can read the text again. Instance hands out one shared object,
 * though every field and text property shown is static.
 */
using System;
using System.Globalization;
using System.Resources;

namespace PRILEDEX.Shared.Resources
{
    /// <summary>
    /// Static facade over the embedded "PRILEDEX.Shared.Resources.ResUI" resources. Every text
    /// property looks up its key at the moment it is read and is never cached, so a binding that
    /// reads it again after CultureChanged gets the new language.
    /// </summary>
    public class ResUI
    {
        /// <summary>
        /// Stays null until the ResourceManager property is first read; after that the same manager
        /// serves every lookup.
        /// </summary>
        private static ResourceManager? _resourceManager;
        /// <summary>
        /// Null means no language has been chosen, which the Culture getter turns into the thread's
        /// current UI culture; only the Culture setter writes it.
        /// </summary>
        private static CultureInfo? _resourceCulture;
        
        private static ResUI? _instance;
        /// <summary>
        /// Returns one shared object, built on first access and then reused; that object carries no
        /// data of its own, since every field and text property in this class is static.
        /// </summary>
        public static ResUI Instance => _instance ??= new ResUI();

        /// <summary>
        /// A property rather than a plain field so the manager is built only when the first string
        /// is looked up; GetString is its only reader here.
        /// </summary>
        private static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceManager == null)
                {
                    // The base name and assembly must match the embedded resource names exactly;
                    // if they don't, lookups fail and GetString falls back to returning raw keys.
                    _resourceManager = new ResourceManager("PRILEDEX.Shared.Resources.ResUI", typeof(ResUI).Assembly);
                }
                return _resourceManager;
            }
        }

        /// <summary>
        /// Static event, so it is raised with a null sender; a subscriber stays attached until it
        /// removes its own handler.
        /// </summary>
        public static event EventHandler? CultureChanged;
        
        public static CultureInfo Culture
        {
            // Reading before any assignment yields CultureInfo.CurrentUICulture, so text follows
            // the thread's UI language until a culture is set explicitly.
            get => _resourceCulture ?? CultureInfo.CurrentUICulture;
            set
            {
                // Compares object identity, not culture names: assigning the same CultureInfo
                // object twice is ignored, but two separately created objects for one name, such
                // as two new CultureInfo("en"), each count as a change and raise the event.
                if (!ReferenceEquals(_resourceCulture, value))
                {
                    // Assigning null clears the stored culture, so reads fall back to
                    // CurrentUICulture again; the event still fires if a culture had been stored
                    // before.
                    _resourceCulture = value;
                    // Raised after the field is updated, so a handler that reads any text property
                    // already gets the new language.
                    CultureChanged?.Invoke(null, EventArgs.Empty);
                }
            }
        }
        
        /// <summary>
        /// Never returns null and never throws, so every text property always yields a usable
        /// string.
        /// </summary>
        private static string GetString(string name)
        {
            try
            {
                // ResourceManager tries the requested culture, then its parent cultures, then the
                // neutral resources; if all of them return null, the key comes back instead, so
                // Close with no entry anywhere reads as "Close".
                return ResourceManager.GetString(name, Culture) ?? name;
            }
            catch
            {
                // Any lookup failure, such as a missing resource manifest, also yields the key
                // name, so a broken resource setup shows keys instead of raising an exception to
                // the caller.
                return name;
            }
        }

        // 앱 이름
        public static string AppName => GetString("AppName");
        /// <summary>
        /// Each property passes a literal key that mirrors its own name; renaming the property
        /// leaves the key unchanged, while editing the literal points it at a different entry.
        /// </summary>
        public static string Home => GetString("Home");
        public static string MyPage => GetString("MyPage");
        public static string ImportSubscription => GetString("ImportSubscription");
        public static string ImportFromClipboard => GetString("ImportFromClipboard");
        public static string Connect => GetString("Connect");
        public static string Connecting => GetString("Connecting");
        public static string Connected => GetString("Connected");
        public static string Disconnect => GetString("Disconnect");
        public static string NotConnected => GetString("NotConnected");
        public static string ConnectionCheckFailed => GetString("ConnectionCheckFailed");
        public static string RecentServerPrefix => GetString("RecentServerPrefix");
        
        // Settings
        public static string Settings => GetString("Settings");
        public static string ResetSettings => GetString("ResetSettings");
        public static string Language => GetString("Language");
        public static string LanguageKorean => GetString("LanguageKorean");
        public static string LanguageChinese => GetString("LanguageChinese");
        public static string LanguageEnglish => GetString("LanguageEnglish");
        /// <summary>
        /// Shares its name with the AppSettings flag but only returns the label text stored under
        /// the SystemProxyAuto key; the two are unrelated in this code.
        /// </summary>
        public static string SystemProxyAuto => GetString("SystemProxyAuto");
        public static string SystemProxyAutoDesc => GetString("SystemProxyAutoDesc");
        public static string RoutingMode => GetString("RoutingMode");
        public static string RoutingModeGlobal => GetString("RoutingModeGlobal");
        public static string RoutingModeGlobalTooltip => GetString("RoutingModeGlobalTooltip");
        public static string RoutingModeWhitelist => GetString("RoutingModeWhitelist");
        public static string RoutingModeWhitelistTooltip => GetString("RoutingModeWhitelistTooltip");
        public static string RoutingModeBlacklist => GetString("RoutingModeBlacklist");
        public static string RoutingModeBlacklistTooltip => GetString("RoutingModeBlacklistTooltip");
        public static string RoutingModeRule => GetString("RoutingModeRule");
        public static string RoutingModeDirect => GetString("RoutingModeDirect");
        public static string AutoConnect => GetString("AutoConnect");
        public static string RecentConnection => GetString("RecentConnection");

        // 서버 연결 테스트 완료 메시지
        public static string ServerConnectionTestComplete => GetString("ServerConnectionTestComplete");
        
        // 구독 링크
        public static string PleaseEnterSubscriptionLink => GetString("PleaseEnterSubscriptionLink");
        public static string InvalidSubscriptionLink => GetString("InvalidSubscriptionLink");
        public static string SubscriptionLinkNotAllowed => GetString("SubscriptionLinkNotAllowed");
        public static string FetchingSubscription => GetString("FetchingSubscription");
        public static string ServersAdded => GetString("ServersAdded");
        public static string ServerListUpdated => GetString("ServerListUpdated");
        public static string ServerAlreadyRegistered => GetString("ServerAlreadyRegistered");
        public static string VlessServerNotFound => GetString("VlessServerNotFound");
        public static string ServerAddFailed => GetString("ServerAddFailed");
        
        // 클립보드
        public static string ClipboardServiceNotInitialized => GetString("ClipboardServiceNotInitialized");
        public static string FetchingFromClipboard => GetString("FetchingFromClipboard");
        public static string ClipboardEmpty => GetString("ClipboardEmpty");
        public static string UnsupportedLinkFormat => GetString("UnsupportedLinkFormat");
        public static string InvalidVlessLink => GetString("InvalidVlessLink");
        public static string AdminPrivilegesRequiredForTun => GetString("AdminPrivilegesRequiredForTun");
        
        // 트레이
        public static string TrayMenuOpenWindow => GetString("TrayMenuOpenWindow");
        public static string TrayMenuExit => GetString("TrayMenuExit");
        public static string AutoStartup => GetString("AutoStartup");
        public static string AutoStartupDescription => GetString("AutoStartupDescription");
        public static string AppInfo => GetString("AppInfo");
        public static string CheckUpdate => GetString("CheckUpdate");
        public static string NoServers => GetString("NoServers");
        public static string CopyLinkFromMyPage => GetString("CopyLinkFromMyPage");
        public static string PasteSubscriptionLink => GetString("PasteSubscriptionLink");
        
        public static string SignUp => GetString("SignUp");
        public static string SignUpTooltip => GetString("SignUpTooltip");
        public static string HomepageTooltip => GetString("HomepageTooltip");
        public static string Announcement => GetString("Announcement");
        public static string AnnouncementTooltip => GetString("AnnouncementTooltip");
        
        public static string Update => GetString("Update");
        public static string UpdateAllSubscriptions => GetString("UpdateAllSubscriptions");
        public static string Paste => GetString("Paste");
        public static string Ping => GetString("Ping");
        public static string PingAllServers => GetString("PingAllServers");
        public static string UpdateCheckDescription => GetString("UpdateCheckDescription");
        public static string MyPageWebDescription => GetString("MyPageWebDescription");
        public static string ServerList => GetString("ServerList");
        public static string PingGood => GetString("PingGood");
        public static string PingNormal => GetString("PingNormal");
        public static string PingBad => GetString("PingBad");
        
        // 구독 결과 관련
        public static string SubscriptionSuccess => GetString("SubscriptionSuccess");
        public static string SubscriptionFailed => GetString("SubscriptionFailed");
        public static string VlessOnlySupported => GetString("VlessOnlySupported");
        public static string ClipboardPrompt => GetString("ClipboardPrompt");
        
        // 연결 관련
        public static string SelectServer => GetString("SelectServer");
        public static string ConnectionFailed => GetString("ConnectionFailed");
        public static string Disconnecting => GetString("Disconnecting");
        public static string ConnectionDisconnected => GetString("ConnectionDisconnected");
        public static string DisconnectSuccess => GetString("DisconnectSuccess");
        public static string DisconnectFailed => GetString("DisconnectFailed");
        public static string SystemProxyEnabled => GetString("SystemProxyEnabled");
        public static string SystemProxyDisabled => GetString("SystemProxyDisabled");
        public static string SystemProxyError => GetString("SystemProxyError");
        /// <summary>
        /// Returned unformatted: GetString does no placeholder substitution, so a caller that needs
        /// arguments must pass this text to a formatting call itself.
        /// </summary>
        public static string ConnectionFailedFormat => GetString("ConnectionFailedFormat");
        public static string DisconnectFailedFormat => GetString("DisconnectFailedFormat");
        public static string ConnectingToServer => GetString("ConnectingToServer");
        public static string ConnectedToServer => GetString("ConnectedToServer");
        public static string SwitchServerConfirm => GetString("SwitchServerConfirm");
        
        // 업데이트 확인 결과
        public static string IsLatestCore => GetString("IsLatestCore");
        public static string IsLatestN => GetString("IsLatestN");
        public static string MsgStartUpdating => GetString("MsgStartUpdating");
        public static string MsgParsingSuccessfully => GetString("MsgParsingSuccessfully");
        public static string MsgDownloadV2rayCoreSuccessfully => GetString("MsgDownloadV2rayCoreSuccessfully");
        public static string MsgUnpacking => GetString("MsgUnpacking");
        public static string MsgDownloadGeoFileSuccessfully => GetString("MsgDownloadGeoFileSuccessfully");
        
        // 기타
        public static string DeleteAllServers => GetString("DeleteAllServers");
        public static string CountFormat => GetString("CountFormat");
        
        // 상태 메시지
        public static string StatusReady => GetString("StatusReady");
        public static string StatusUpdating => GetString("StatusUpdating");
        public static string StatusUpdateComplete => GetString("StatusUpdateComplete");
        public static string StatusUpdateFailed => GetString("StatusUpdateFailed");
        public static string StatusNoSubscription => GetString("StatusNoSubscription");
        public static string StatusServerDeleted => GetString("StatusServerDeleted");
        public static string StatusAllServersDeleted => GetString("StatusAllServersDeleted");
        public static string StatusSettingsReset => GetString("StatusSettingsReset");
        public static string StatusTestingServers => GetString("StatusTestingServers");
        public static string StatusTestComplete => GetString("StatusTestComplete");
        public static string StatusCooldown => GetString("StatusCooldown");
        public static string ErrorPrefix => GetString("ErrorPrefix");
        
        // 서버 관련 메시지
        public static string ServerNotAllowed => GetString("ServerNotAllowed");
        public static string ServerNotAllowedShort => GetString("ServerNotAllowedShort");
        public static string AddingServer => GetString("AddingServer");
        public static string ServersAddedFormat => GetString("ServersAddedFormat");
        public static string ServerAddFailedMessage => GetString("ServerAddFailedMessage");
        public static string ServerListLoadError => GetString("ServerListLoadError");
        public static string SelectServerFirst => GetString("SelectServerFirst");
        public static string SelectServerFirstShort => GetString("SelectServerFirstShort");
        public static string PleaseTryAgainLater => GetString("PleaseTryAgainLater");
        public static string UpdateCheckError => GetString("UpdateCheckError");
        
        // 연결 오류 메시지
        public static string SingBoxNotFound => GetString("SingBoxNotFound");
        public static string SingBoxNotFoundPath => GetString("SingBoxNotFoundPath");
        public static string ConnectedToServerToast => GetString("ConnectedToServerToast");
        
        // 설정 페이지
        public static string ProxySettings => GetString("ProxySettings");
        public static string EnableTun => GetString("EnableTun");
        public static string EnableTunDescription => GetString("EnableTunDescription");
        public static string SystemProxy => GetString("SystemProxy");
        public static string SystemProxyDescription => GetString("SystemProxyDescription");
        /// <summary>
        /// Only supplies text; nothing here enables or disables any proxy option, so that behavior
        /// rests entirely with whatever code shows this string.
        /// </summary>
        public static string SystemProxyDisabledWhenTun => GetString("SystemProxyDisabledWhenTun");
        public static string Routing => GetString("Routing");
        public static string RoutingDescription => GetString("RoutingDescription");
        public static string StartupSettings => GetString("StartupSettings");
        public static string AutoConnectDescription => GetString("AutoConnectDescription");
        
        // 앱 정보 팝업
        public static string ViewUserGuide => GetString("ViewUserGuide");
        public static string AppInfoDetails => GetString("AppInfoDetails");
        public static string LicenseInfo => GetString("LicenseInfo");
        public static string LicenseDescription => GetString("LicenseDescription");
        public static string BasedOnV2rayN => GetString("BasedOnV2rayN");
        public static string V2rayNLicense => GetString("V2rayNLicense");
        public static string SourceCode => GetString("SourceCode");
        public static string SourceCodeDescription => GetString("SourceCodeDescription");
        public static string NoWarranty => GetString("NoWarranty");
        public static string NoWarrantyDescription => GetString("NoWarrantyDescription");
        public static string UserRights => GetString("UserRights");
        public static string UserRightsDescription => GetString("UserRightsDescription");
        public static string Close => GetString("Close");
        public static string ResetSettingsDescription => GetString("ResetSettingsDescription");

        // 서버 목록 팝업
        public static string WebMyPage => GetString("WebMyPage");
        public static string OpenMyPage => GetString("OpenMyPage");
        public static string ClearSystemProxy => GetString("ClearSystemProxy");
        public static string SetSystemProxy => GetString("SetSystemProxy");
        public static string DoNotChangeSystemProxy => GetString("DoNotChangeSystemProxy");
        /// <summary>
        /// A caller that copies this text into a field keeps the old language after a culture
        /// change, because only reading the property consults Culture.
        /// </summary>
        public static string PacMode => GetString("PacMode");
    }
}
