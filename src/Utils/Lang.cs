/*
 * Holds every user-facing message as a static string. Each one is chosen once, when the class is
 * first used, between an Italian and an English text according to the culture at that moment. Code
 * reads the fields directly by name, or passes a field's name as a string to T, which returns the
 * same text. A field added without a matching case in T can only be read directly; through T its
 * name comes back unchanged.
 */
using System.Globalization;

namespace NormeLix.Utils;

public class Lang
{
    /// <summary>
    /// Read once during type initialization, so every message reflects the culture at first use,
    /// and a later change of CurrentCulture switches no text. Static initializers run in
    /// declaration order, so this field must stay above every message that tests Italian; otherwise
    /// those messages would see null and all come out in English.
    /// </summary>
    static string lang = CultureInfo.CurrentCulture.IetfLanguageTag;
    private const string it = "it-IT";
    /// <summary>
    /// Exact, case-sensitive match on the full tag: it-IT gives Italian, while it-CH, it or en-US
    /// all give English.
    /// </summary>
    public static bool Italian => lang == it;


    internal static string SLG_ERROR = "Errore";
    /// <summary>
    /// The numbered checks are joined with CRLF literals so that each one shows on its own line.
    /// </summary>
    internal static string SLG_RNDIS = Italian ?
        "Nessun Jaldetia rilevato.\r\n1: Verifica di avere connesso il cavo USB.\r\n" +
        "2: Verifica che il Jaldetia sia acceso.\r\n" +
        "3: Verifica in 'Gestione Dispositivi', nella sezione 'Schede di rete', la presenza della scheda 'Remote NDIS Compatible Device'" : "No Jaldetia detected.\r\n1: Check USB cable connection.\r\n" +
        "2: Check the Jaldetia is switched on.\r\n" +
        "3: Check in 'Device Manager', in the 'Network cards' section, the presence of 'Remote NDIS Compatible Device";
    internal static string SLG_FINDING_IP = Italian ? "Ricerca Jaldetia in corso..." : "Searching for connected Jaldetia's";
    internal static string SLG_CLEANING = Italian ? "Avvio operazioni..." : "Starting operations...";
    internal static string SLG_NEED_REBOOT = Italian ? "Aggiornamento bloccato. Riavviare il Jaldetia premendo per almeno 13 secondi il tasto centrale" : "Update error. Reboot Jaldetia pressing for at least 13 seconds the central button";
    internal static string SLG_LOADFILE = Italian ? "Seleziona file" : "Select file";
    internal static string SLG_UPLOAD = Italian ? "Avvia aggiornamento" : "Start update";
    internal static string SLG_CONNECTING = Italian ? "Connessione in corso..." : "Connecting...";
    internal static string SLG_CONNECTION_GRPC_OK_REBOOTING = Italian ? "Connessione effettuata, riavvio in modalità aggiornamento in corso..." : "Connection established, rebooting in update mode...";
    internal static string SLG_WAITING_REBOOT = Italian ? "Riavvio in corso, attendo l'attivazione della modalità aggiornamento..." : "Rebooting, waiting for update mode...";
    internal static string SLG_PATCH = Italian ? "Controllo patch..." : "Checking patch...";
    /// <summary>
    /// Carries a {0} slot for the warning detail, so it must go through string.Format before
    /// display, and any literal brace added to the text would need doubling. Its line breaks use
    /// Environment.NewLine rather than the CRLF literals used elsewhere.
    /// </summary>
    internal static string SLG_PATCH_FAILED = Italian ? "Aggiornamento concluso." + Environment.NewLine + "AVVISO: {0}" + Environment.NewLine + "Contatta customer.care@vendor.example per istruzioni" : "Update finished." + Environment.NewLine + "WARNING: {0}" + Environment.NewLine + "Contact customer.care@vendor.example for instructions";
    internal static string SLG_AJS = Italian ? "Aggiornamento sensori. Richiede diversi minuti!\r\nNON SPEGNERE O INTERROMPERE L'OPERAZIONE" : "Updating sensors. It takes minutes!\r\nDO NOT TURN OFF OR INTERRUPT OPERATIONS";
    internal static string SLG_AJS_COMPLETED = Italian ? "Aggiornamento sensori completato" : "Sensors update done";
    internal static string SLG_AJS_WARNING_TITLE = Italian ? "PERICOLO! Aggiornamento sensori" : "DANGER! Sensors update";
    internal static string SLG_AJS_ERROR = Italian ? "Errore aggiornamento sensori. Contattare il servizio tecnico." : "Error updating sensors. Please contact service.";
    /// <summary>
    /// Constants.AJS_VERSION is interpolated only once, at type initialization, so the prompt keeps
    /// whatever version that constant held then.
    /// </summary>
    internal static string SLG_AJS_WARNING_TEXT = Italian ? $"Vuoi aggiorare i sensori alla versione V{Constants.AJS_VERSION}?" +
        $"\r\nOperazione potenzialente dannosa, potrebbe limitare le funzionalità del dispositivo." +
        $"\r\nIn caso di dubbi premi NO" : $"Do you want to update the sensors to V{Constants.AJS_VERSION}?" +
        $"\r\nPotentially harmful operation, it may limit the device's functionalities." +
        $"\r\nIn case of doubts press NO";
    internal static string SLG_AJS_CONTINUE_TO_JALDETIA = Italian ? "Proseguire con l'aggiornamento del firmware del Jaldetia?" : "Proceed to Jaldetia firmware update?";
    internal static string SLG_CANT_REBOOT = Italian ? "Impossibile riavviare il Jaldetia. Soluzioni possibili:\r\n1. Verifica la connessione del cavo USB.\r\n2. Riavvia lo strumento manualmente, premi per almeno 13 secondi il tasto centrale."
        : "Can't reboot Jaldetia. Troubleshooting:\r\n1. Check USB cable connection.\r\n2. Reboot manually the Jaldetia, press at least 13 seconds the central button.";
    internal static string SLG_CONNECTING_UPDATE_MODE = Italian ? "Connessione in modalità aggiornamento" : "Connection in update mode";
    internal static string SLG_CONNECTION_OK = Italian ? "Connessione OK" : "Connection OK";
    internal static string SLG_CANT_CONNECT_UPDATE_MODE = Italian ? "Impossibile connettersi in modalità aggiornamento. Soluzioni possibili:\r\n1. Verifica la connessione del cavo USB.\r\n2. Riavvia lo strumento manualmente, premi per almeno 13 secondi il tasto centrale."
        : "Can't connection in update mode. Troubleshooting:\r\n1. Check USB cable connection.\r\n2. Reboot manually the Jaldetia, press at least 13 seconds the central button.";
    /// <summary>
    /// Italian-only and readonly. T("SLG_UPDATE_SENSOR") does not read this field but returns its
    /// own Italian or English pair, so under an English culture the field and T give different
    /// text.
    /// </summary>
    internal readonly static string SLG_UPDATE_SENSOR = "Aggiornamento sensori";
    internal readonly static string SLG_INVALID_VERSION = Italian ? "Versione non supportata. L'aggiornamento è possibile solo per versioni 2.0 o superiori. Contattare l'assistenza" :
        "Unsupported version. Upgrade is only possible for versions 2.0 or higher. Contact support";
    internal static string SLG_CANCELLATION_TOKEN = Italian ? "Operazione interrotta dall'utente." : "Operation interrupted by user.";
    internal static string SLG_WRONG_FILE = Italian ? "File non trovato o non valido." : "File not found or invalid.";
    internal static string SLG_CHECKING_FILE = Italian ? "Verifica file in corso..." : "Checking file...";
    internal static string SLG_NO_TMP_FILE = Italian ? "Impossibile estrarre il file di aggiornamento. Provare a riscaricarlo dal sito." : "Can't decompress update file. Try to download again from the website.";
    internal static string SLG_NO_HASH_CONTENT_FILE = Italian ? "La firma del file di aggiornamento è vuota. Provare a riscaricarlo dal sito." : "Update file signature is empty. Try to download again from the website.";
    internal static string SLG_WRONG_HASH_FILE = Italian ? "La firma del file di aggiornamento non corrisponde. Provare a riscaricarlo dal sito." : "Update file signature doesn't match. Try to download again from the website.";
    internal static string SLG_UPLOADING = Italian ? "Aggiornamento in corso...\r\nNON SPEGNERE O SCOLLEGARE IL JALDETIA DURANTE QUESTA FASE!" : "Update in progress...\r\nDO NOT TURN OFF OR DISCONNECT THE JALDETIA WHILE UPDATING!";
    internal static string SLG_UPDATE_OK = Italian ? "Aggiornamento concluso con successo!" : "Update successfull!";
    internal static string SLG_WELCOME = Italian ? "Collegare il Jaldetia con il cavo USB.\r\nAccenderlo ed attendere la fine dell'autozero." : "Connect the Jaldetia to the USB cable.\r\nTurn it on and wait for the autozero to end.";
    internal static string SLG_SENSORIFW = Italian ? "FW sensori" : "Sensors FW";
    /// <summary>
    /// Maps a field name, passed as a string, to its message through a switch. Most cases return
    /// the field itself, so the text is the one fixed at type initialization. For example,
    /// T("SLG_UPLOAD") gives "Avvia aggiornamento" under it-IT and "Start update" under en-US.
    /// </summary>
    public static string T(string key)
    {
        switch (key)
        {
            case "SLG_UPDATE_SENSOR":
                return Italian ? "Aggiornamento sensori" : "Sensors update";
            case "SLG_SENSORIFW":
                return SLG_SENSORIFW;
            case "SLG_RNDIS":
                return SLG_RNDIS;
            case "SLG_FINDING_IP":
                return SLG_FINDING_IP;
            case "SLG_CLEANING":
                return SLG_CLEANING;
            case "SLG_NEED_REBOOT":
                return SLG_NEED_REBOOT;
            case "SLG_LOADFILE":
                return SLG_LOADFILE;
            case "SLG_UPLOAD":
                return SLG_UPLOAD;
            case "SLG_CONNECTING":
                return SLG_CONNECTING;
            case "SLG_CONNECTION_GRPC_OK_REBOOTING":
                return SLG_CONNECTION_GRPC_OK_REBOOTING;
            case "SLG_WAITING_REBOOT":
                return SLG_WAITING_REBOOT;
            case "SLG_PATCH":
                return SLG_PATCH;
            case "SLG_AJS":
                return SLG_AJS;
            case "SLG_AJS_COMPLETED":
                return SLG_AJS_COMPLETED;
            case "SLG_AJS_WARNING_TITLE":
                return SLG_AJS_WARNING_TITLE;
            case "SLG_AJS_WARNING_TEXT":
                return SLG_AJS_WARNING_TEXT;
            case "SLG_AJS_ERROR":
                return SLG_AJS_ERROR;
            case "SLG_AJS_CONTINUE_TO_JALDETIA":
                return SLG_AJS_CONTINUE_TO_JALDETIA;
            case "SLG_PATCH_FAILED":
                return SLG_PATCH_FAILED;
            case "SLG_CANT_REBOOT":
                return SLG_CANT_REBOOT;
            case "SLG_CONNECTING_UPDATE_MODE":
                return SLG_CONNECTING_UPDATE_MODE;
            case "SLG_CONNECTION_OK":
                return SLG_CONNECTION_OK;
            case "SLG_CANT_CONNECT_UPDATE_MODE":
                return SLG_CANT_CONNECT_UPDATE_MODE;
            // Returns its own Italian or English text rather than the SLG_ERROR field, which holds
            // only the Italian word.
            case "SLG_ERROR":
                return Italian ? "Errore" : "Error";
            case "SLG_INVALID_VERSION":
                return SLG_INVALID_VERSION;
            case "SLG_CANCELLATION_TOKEN":
                return SLG_CANCELLATION_TOKEN;
            case "SLG_WRONG_FILE":
                return SLG_WRONG_FILE;
            case "SLG_CHECKING_FILE":
                return SLG_CHECKING_FILE;
            case "SLG_NO_TMP_FILE":
                return SLG_NO_TMP_FILE;
            case "SLG_NO_HASH_CONTENT_FILE":
                return SLG_NO_HASH_CONTENT_FILE;
            case "SLG_WRONG_HASH_FILE":
                return SLG_WRONG_HASH_FILE;
            case "SLG_UPLOADING":
                return SLG_UPLOADING;
            case "SLG_UPDATE_OK":
                return SLG_UPDATE_OK;
            case "SLG_WELCOME":
                return SLG_WELCOME;
            // Unknown keys come back unchanged, so T("SLG_FOO") returns "SLG_FOO". A null key also
            // lands here and returns null.
            default:
                return key;
        }
    }
    internal static string IMG_REBOOT => Italian ? "./Assets/reboot.png" : "./Assets/reboot.png";
}
