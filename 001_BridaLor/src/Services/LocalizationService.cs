/*
 * Holds every UI text as a German and English pair under a fixed key and hands out the one for the
 * current language. The language is always normalized to "de" or "en": an explicit setting wins,
 * anything else follows the Windows UI language read at the moment it is set. Changing it raises
 * LanguageChanged so views can reload their texts. Get needs no setup and never throws, since the
 * table and the starting language are fixed when the type is first used.
 */
using System.Globalization;

namespace BridaLor.Services;

/// <summary>
/// The hub's texts in German and English. CurrentLanguage is "de" or "en"; Get returns the text of
/// the current language, falls back to German, and returns the key itself when it is unknown.
/// Format keys keep their {0}-style placeholders for string.Format.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// Keys compare ordinally, so case matters: Get("yes") finds no entry and returns "yes". Each
    /// new key needs both a German and an English text. Format entries must get as many arguments
    /// as their highest placeholder needs: string.Format(Get("Wind_JoystickBinding"), name, 3)
    /// gives name + ": button 3" in English, while FirmwareDeviceDetails uses {0} to {3}, and
    /// string.Format throws FormatException if fewer arguments are passed.
    /// </summary>
    private static readonly Dictionary<string, (string German, string English)> Texts = new(StringComparer.Ordinal)
    {
        ["VisionColumnPosition"] = ("Position", "Position"),
        ["VisionColumnCarNumber"] = ("Startnummer", "Car number"),
        ["VisionColumnDriver"] = ("Fahrer", "Driver"),
        ["VisionColumnCountry"] = ("Land", "Country"),
        ["VisionColumnCarLogo"] = ("Fahrzeuglogo", "Car logo"),
        ["VisionColumnSafetyRating"] = ("Safety Rating", "Safety rating"),
        ["VisionColumnPenalty"] = ("Strafe", "Penalty"),
        ["VisionColumnIRating"] = ("iRating", "iRating"),
        ["VisionColumnIRatingGain"] = ("iRating-Gewinn", "iRating gain"),
        ["VisionColumnFastestLap"] = ("Schnellste Runde", "Fastest lap"),
        ["VisionColumnLastLap"] = ("Letzte Runde", "Last lap"),
        ["VisionColumnAverageLap"] = ("Ø Runde", "Average lap"),
        ["VisionColumnGap"] = ("Abstand", "Gap"),
        ["VisionWidgetTrackMap"] = ("Streckenkarte", "Track map"),
        ["VisionWidgetFuelCalculator"] = ("Spritrechner", "Fuel calculator"),
        ["VisionWidgetWeather"] = ("Wetter", "Weather"),
        ["Connected"] = ("Verbunden", "Connected"),
        ["NotConnected"] = ("Nicht verbunden", "Not connected"),
        ["Yes"] = ("Ja", "Yes"),
        ["No"] = ("Nein", "No"),
        ["WaitingForGame"] = ("Warte auf das Spiel …", "Waiting for the game …"),
        ["ReceivingTelemetry"] = ("Telemetrie wird empfangen", "Receiving telemetry"),
        ["PressInputNow"] = ("Jetzt Taste oder Knopf drücken …", "Press a key or button now …"),
        ["NoInputDetected"] = ("Keine Eingabe erkannt.", "No input detected."),
        ["InputAssigned"] = ("Eingabe zugewiesen.", "Input assigned."),
        ["InputAssignmentCancelled"] = ("Zuweisung abgebrochen.", "Assignment cancelled."),
        ["InputDetectionError"] = ("Fehler bei der Eingabeerkennung.", "Input detection failed."),
        ["InputAssignmentFailed"] = ("Eingabe konnte nicht zugewiesen werden.", "The input could not be assigned."),
        ["InputLoaded"] = ("Gespeicherte Eingabe geladen.", "Saved input loaded."),
        ["NoInputAssigned"] = ("Keine Eingabe zugewiesen", "No input assigned"),
        ["Wind_InputCleared"] = ("Eingabe entfernt.", "Input removed."),
        ["Wind_KeyboardBinding"] = ("Tastatur: {0}", "Keyboard: {0}"),
        ["Wind_InputDevice"] = ("Eingabegerät", "Input device"),
        ["Wind_JoystickBinding"] = ("{0}: Knopf {1}", "{0}: button {1}"),
        ["Wind_TurnOff"] = ("Ausschalten", "Turn off"),
        ["Wind_TurnOn"] = ("Einschalten", "Turn on"),
        ["VisionHotkeyCleared"] = ("Vision-Hotkey entfernt.", "Vision hotkey removed."),
        ["VisionEditModeHotkeyCleared"] = ("Hotkey für den Bearbeitungsmodus entfernt.", "Edit mode hotkey removed."),
        ["FuelWarningHotkeyCleared"] = ("Hotkey für die Spritwarnung entfernt.", "Fuel warning hotkey removed."),
        ["SearchingFirmwareDevices"] = ("Suche Geräte …", "Searching for devices …"),
        ["NoFirmwareDeviceFound"] = ("Kein Gerät für ein Firmware-Update gefunden.", "No device found for a firmware update."),
        ["FirmwareDeviceDetails"] = ("{0} an {1} · Firmware {2} · Seriennummer {3}", "{0} on {1} · firmware {2} · serial number {3}"),
        ["OriginalSimHubFirmwareDetails"] = ("Windsimulator mit Original-SimHub-Firmware an {0} · Revision {1}", "Wind simulator with original SimHub firmware on {0} · revision {1}"),
        ["FirmwareNotChecked"] = ("Noch nicht geprüft.", "Not checked yet."),
        ["CheckFirmwareUpdate"] = ("Firmware prüfen", "Check firmware"),
        ["FirmwareUpdateConfirmation"] = ("Das Gerät wird während des Updates neu gestartet und darf nicht getrennt werden. Jetzt aktualisieren?", "The device restarts during the update and must stay connected. Update now?"),
        ["FirmwareUpdates"] = ("Firmware-Updates", "Firmware updates"),
        ["CheckingFirmwareUpdate"] = ("Prüfe Firmware …", "Checking firmware …"),
        ["FirmwareIsUpToDate"] = ("Die Firmware ist aktuell.", "The firmware is up to date."),
        ["FirmwareUpdateAvailable"] = ("Firmware {0} ist verfügbar.", "Firmware {0} is available."),
        ["PreparingFirmwareUpdate"] = ("Firmware-Update wird vorbereitet …", "Preparing the firmware update …"),
        ["FirmwareUpdateCheckFailed"] = ("Die Firmware-Prüfung ist fehlgeschlagen.", "The firmware check failed."),
        ["InstallFirmwareUpdate"] = ("Firmware installieren", "Install firmware"),
        ["InstalledVersion"] = ("Installierte Version: {0}", "Installed version: {0}"),
        ["AvailableVersion"] = ("Verfügbare Version: {0}", "Available version: {0}"),
        ["InstallUpdate"] = ("Update installieren", "Install update"),
        ["RetryUpdateInstall"] = ("Installation erneut versuchen", "Retry installation"),
        ["RetryUpdateCheck"] = ("Erneut prüfen", "Check again"),
        ["CheckForUpdates"] = ("Nach Updates suchen", "Check for updates"),
        ["PatchNotesLoading"] = ("Patchnotes werden geladen …", "Loading patch notes …"),
        ["NoPatchNotesAvailable"] = ("Keine Patchnotes verfügbar.", "No patch notes available."),
        ["UpdateNotChecked"] = ("Noch nicht nach Updates gesucht.", "Not checked for updates yet."),
        ["CheckingForUpdates"] = ("Suche nach Updates …", "Checking for updates …"),
        ["ApplicationIsUpToDate"] = ("Die Anwendung ist aktuell.", "The application is up to date."),
        ["UpdateAvailable"] = ("Version {0} ist verfügbar.", "Version {0} is available."),
        ["DownloadingUpdate"] = ("Version {0} wird heruntergeladen …", "Downloading version {0} …"),
        ["UpdateInstallationBlocked"] = ("Die Installation wurde blockiert.", "The installation was blocked."),
        ["InstallingUpdate"] = ("Installationsprogramm wird gestartet …", "Starting the installer …"),
        ["UpdateInstallationFailed"] = ("Die Installation ist fehlgeschlagen.", "The installation failed."),
        ["UpdateCheckFailed"] = ("Die Suche nach Updates ist fehlgeschlagen.", "The update check failed."),
        ["NoDevicesDetected"] = ("Keine Geräte erkannt", "No devices detected"),
        ["OneDeviceConnected"] = ("1 Gerät verbunden", "1 device connected"),
        ["MultipleDevicesConnected"] = ("{0} Geräte verbunden", "{0} devices connected"),
        ["RumbleKit"] = ("Rumble-Kit", "Rumble kit"),
        ["RumbleMotors"] = ("Motoren", "motors"),
        ["OpenDevice"] = ("Öffnen", "Open"),
        ["Firmware"] = ("Firmware", "Firmware"),
        ["Model"] = ("Modell", "Model"),
        ["Hydro"] = ("Hydro", "Hydro"),
        ["WindSimulator"] = ("Windsimulator", "Wind simulator"),
        ["GenericCalnevoDevice"] = ("Calnevo-Gerät", "Calnevo device"),
        ["TeamSectionComingSoon"] = ("Dieser Bereich folgt in Kürze.", "This section is coming soon."),
        ["TeamLoginComingSoon"] = ("Die Team-Anmeldung folgt in Kürze.", "Team sign-in is coming soon."),
        ["TeamRoleFounder"] = ("Gründer", "Founder"),
        ["TeamRoleCoAdmin"] = ("Co-Admin", "Co-admin"),
        ["TeamRoleManagement"] = ("Management", "Management"),
        ["TeamRoleOrganization"] = ("Organisation", "Organisation"),
        ["TeamRoleDriver"] = ("Fahrer", "Driver"),
        ["TeamRoleCandidate"] = ("Anwärter", "Candidate"),
        ["BroadcastCapture_Start"] = ("Aufnahme starten", "Start capture"),
        ["BroadcastCapture_Stop"] = ("Aufnahme stoppen", "Stop capture"),
        ["BroadcastCapture_Crop"] = ("Ausschnitt wählen", "Choose crop"),
        ["Language"] = ("Sprache", "Language"),
    };

    /// <summary>
    /// Set once when the type is first used, from the Windows UI language, so texts are already
    /// right before any saved setting is applied.
    /// </summary>
    private static string _currentLanguage = Normalize(null);

    /// <summary>
    /// Raised with a null sender, since the class is static, and only when the normalized language
    /// actually changes.
    /// </summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>
    /// "en" or "de". Set it from the saved setting; null or any other value follows the Windows UI
    /// language (English for an English Windows, German otherwise).
    /// </summary>
    public static string CurrentLanguage
    {
        get => _currentLanguage;
        // The value is normalized first and the result compared, so "xx" on a German Windows while
        // "de" is current changes nothing.
        set
        {
            // On an English Windows "fr" becomes "en", on a German one "de"; "EN" is not matched
            // and also follows Windows.
            var language = Normalize(value);
            // Setting the language it already has raises no event, so views are not reloaded for
            // nothing.
            if (language == _currentLanguage) return;
            // Stored before the event, so handlers that read CurrentLanguage or call Get already
            // see the new language.
            _currentLanguage = language;
            // Handlers run synchronously on the thread that set the property, before the setter
            // returns.
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Every key Get knows; App publishes each as a "Language_{key}" resource.
    /// </summary>
    public static IEnumerable<string> Keys => Texts.Keys;

    public static string Get(string key)
    {
        // An unknown key comes back as itself, so a missing entry shows its key in the UI instead
        // of failing.
        if (!Texts.TryGetValue(key, out var text)) return key;
        // Any language other than "en" gets German; Normalize only ever yields "en" or "de".
        return _currentLanguage == "en" ? text.English : text.German;
    }

    /// <summary>
    /// Only the exact lowercase codes are taken; the UI culture is read on every call, so setting
    /// null later follows a changed Windows language.
    /// </summary>
    private static string Normalize(string? language) => language switch
    {
        "en" => "en",
        "de" => "de",
        _ => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? "en" : "de"
    };
}
