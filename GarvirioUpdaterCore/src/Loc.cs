/*
 * Holds a process-wide language choice and a static table of interface strings, one value per
 * language for each key. The Lang setter turns a language code into an index, and Get reads the
 * current language's text for a key and formats it with the invariant culture. LoadPrefs and
 * SavePrefs keep the choice in launcher.json under the client folder's _updater directory, using
 * Manifest's JSON options. Both swallow every exception. All state is static, so a language change
 * affects every later Get in the process.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Garvirio.Updater.Core;

/// <summary>
/// Tiny localization: one string table, three languages, no resx machinery.
/// Each key maps to one value per language, in the order of Languages.
/// </summary>
public static class Loc
{
    /// <summary>
    /// Every entry in Table has one value per language, in this order, so adding a language means
    /// extending every row or Get will index past the end.
    /// </summary>
    public static readonly string[] Languages = ["en", "pt", "es"];
    /// <summary>
    /// These labels are kept in the same order as Languages, so LanguageNames[i] labels
    /// Languages[i].
    /// </summary>
    public static readonly string[] LanguageNames = ["EN", "PT", "ES"];

    /// <summary>
    /// Index into Languages and into each row of Table. It starts at 0, so English is the default until
    /// LoadPrefs or a setter changes it.
    /// </summary>
    private static int _idx;
    /// <summary>
    /// Exposes the current index as a language code, so callers and the prefs file deal in codes
    /// rather than positions.
    /// </summary>
    public static string Lang
    {
        get => Languages[_idx];
        // Array.IndexOf compares exactly, so an unknown code such as "fr", a differently cased
        // "EN", or null yields -1. Math.Max then turns that into 0, which falls back to English
        // instead of leaving an index that would fail on the next Get.
        set => _idx = Math.Max(0, Array.IndexOf(Languages, value));
    }

    /// <summary>
    /// Results depend on whatever language _idx holds at call time, so text built before a language
    /// change stays in the old language.
    /// </summary>
    public static string Get(string key, params object[] args)
    {
        // A missing key comes back as the key itself, so a typo shows up as visible text rather
        // than an exception. Lookup is case-sensitive, since the dictionary uses the default
        // string comparer.
        if (!Table.TryGetValue(key, out var s)) return key;
        var t = s[_idx];
        // Without arguments the text is returned untouched, so braces in it are not treated as
        // placeholders. With arguments, Get("downloading", 3, 10) in English gives "Downloading
        // 3/10". The invariant culture keeps number formatting the same whatever the machine's
        // locale.
        return args.Length == 0 ? t : string.Format(CultureInfo.InvariantCulture, t, args);
    }

    /// <summary>
    /// With the Web defaults in Manifest.Json, property names are camel-cased, so the file holds a
    /// single field, for example {"lang":"pt"}.
    /// </summary>
    private sealed record Prefs(string Lang);

    /// <summary>
    /// Each outcome is handled differently. If the file is missing, the current language is kept.
    /// If the JSON is null or has no lang, "en" is used. If the JSON is malformed, the exception is
    /// swallowed and the language is left as it was.
    /// </summary>
    public static void LoadPrefs(string clientDir)
    {
        try
        {
            var p = Path.Combine(clientDir, "_updater", "launcher.json");
            // The result goes through the Lang setter, so an unknown stored code also ends as
            // English.
            if (File.Exists(p))
                Lang = JsonSerializer.Deserialize<Prefs>(File.ReadAllText(p), Manifest.Json)?.Lang ?? "en";
        }
        catch { /* bad prefs never block the launcher */ }
    }

    /// <summary>
    /// Writes the whole file anew, holding only the current language code.
    /// </summary>
    public static void SavePrefs(string clientDir)
    {
        try
        {
            var dir = Path.Combine(clientDir, "_updater");
            // The _updater directory may not exist yet on a fresh folder, and WriteAllText would
            // fail without it. The call does nothing when the directory already exists.
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "launcher.json"), JsonSerializer.Serialize(new Prefs(Lang), Manifest.Json));
        }
        catch { /* a read-only folder simply keeps English */ }
    }

    /// <summary>
    /// Placeholders such as {0} and {1} must match the arguments that callers pass. For example,
    /// err_space receives the needed and free sizes, both already formatted by UpdateEngine.Fmt.
    /// </summary>
    private static readonly Dictionary<string, string[]> Table = new()
    {
        ["checking"]      = ["Checking for updates...", "Procurando atualizações...", "Buscando actualizaciones..."],
        ["verifying"]     = ["Verifying files...", "Verificando arquivos...", "Verificando archivos..."],
        ["downloading"]   = ["Downloading {0}/{1}", "Baixando {0}/{1}", "Descargando {0}/{1}"],
        ["ready"]         = ["Done", "Pronto", "Listo"],
        ["dl_full"]       = ["Downloading full client", "Baixando cliente completo", "Descargando cliente completo"],
        ["verify_dl"]     = ["Verifying download (this may take a few minutes)...", "Verificando download (pode levar alguns minutos)...", "Verificando descarga (puede tardar unos minutos)..."],
        ["self_update"]   = ["Updating the launcher to v{0}...", "Atualizando o launcher para v{0}...", "Actualizando el launcher a v{0}..."],
        ["installing"]    = ["Installing client", "Instalando cliente", "Instalando cliente"],
        ["err_locked"]    = ["Could not replace {0}. Is the game running? ({1})", "Não foi possível substituir {0}. O jogo está aberto? ({1})", "No se pudo reemplazar {0}. ¿Está el juego abierto? ({1})"],
        ["err_perm"]      = ["No permission to write {0}. Is the game running? ({1})", "Sem permissão para gravar {0}. O jogo está aberto? ({1})", "Sin permiso para escribir {0}. ¿Está el juego abierto? ({1})"],
        ["err_space"]     = ["Not enough disk space: {0} needed, {1} free.", "Espaço insuficiente: são necessários {0} e há {1} livres.", "Espacio insuficiente: hacen falta {0} y hay {1} libres."],
        ["err_nofull"]    = ["The server has not published a full client.", "O servidor não publicou um cliente completo.", "El servidor no publicó un cliente completo."],
        ["err_dl"]        = ["Could not download {0}: {1}", "Não foi possível baixar {0}: {1}", "No se pudo descargar {0}: {1}"],
        ["err_nourl"]     = ["No update server configured (updater.json → baseUrl).", "Nenhum servidor de atualizações configurado (updater.json → baseUrl).", "No hay servidor de updates configurado (updater.json → baseUrl)."],
        ["err_noexe"]     = ["system_en/l2.exe not found", "system_en/l2.exe não encontrado", "No se encontró system_en/l2.exe"],

        // Launcher chrome
        ["chronicle"]     = ["CHRONICLE", "CRÔNICA", "CRÓNICA"],
        ["rates"]         = ["RATES", "RATES", "RATES"],
        ["status"]        = ["STATUS", "STATUS", "ESTADO"],
        ["news"]          = ["NEWS & PATCH NOTES", "NOTÍCIAS E ATUALIZAÇÕES", "NOTICIAS Y PARCHES"],
        ["news_loading"]  = ["Loading news...", "Carregando notícias...", "Cargando noticias..."],
        ["news_none"]     = ["No news yet.", "Nenhuma notícia por enquanto.", "Sin noticias por ahora."],
        ["news_error"]    = ["Could not load the news.", "Não foi possível carregar as notícias.", "No se pudieron cargar las noticias."],
        ["settings"]      = ["SETTINGS", "CONFIGURAÇÕES", "AJUSTES"],
        ["fullcheck"]     = ["FULL CHECK", "VERIFICAR TUDO", "VERIFICAR TODO"],
        ["community"]     = ["COMMUNITY", "COMUNIDADE", "COMUNIDAD"],
        ["play"]          = ["PLAY", "JOGAR", "JUGAR"],
        ["install"]       = ["INSTALL", "INSTALAR", "INSTALAR"],
        ["retry"]         = ["RETRY", "REPETIR", "REINTENTAR"],
        ["wait"]          = ["WAIT", "AGUARDE", "ESPERA"],
        ["uptodate"]      = ["Your client is up to date.", "Seu cliente está atualizado.", "El cliente está al día."],
        ["updated"]       = ["Updated: {0} file(s), {1}.", "Atualizado: {0} arquivo(s), {1}.", "Actualizado: {0} archivo(s), {1}."],
        ["no_client_full"]= ["No client in this folder. Download {0}, needs {1} of disk.", "Nenhum cliente nesta pasta. Download de {0}, ocupa {1}.", "No hay cliente en esta carpeta. Descarga {0}, ocupa {1}."],
        ["no_client"]     = ["system_en/l2.exe not found: copy the updater into the game folder.", "system_en/l2.exe não encontrado: copie o updater para a pasta do jogo.", "No se encontró system_en/l2.exe: copia el updater en la carpeta del juego."],
        ["error"]         = ["Error: {0}", "Erro: {0}", "Error: {0}"],
        ["s_folder"]      = ["GAME FOLDER", "PASTA DO JOGO", "CARPETA DEL JUEGO"],
        ["s_server"]      = ["UPDATE SERVER", "SERVIDOR DE ATUALIZAÇÕES", "SERVIDOR DE UPDATES"],
        ["s_language"]    = ["LANGUAGE", "IDIOMA", "IDIOMA"],
        ["s_help"]        = ["To change the folder, copy the updater into the game folder (next to system_en). \"Full check\" re-verifies every file even if it did not change (repairs broken files).",
                             "Para mudar a pasta, copie o updater para a pasta do jogo (ao lado de system_en). \"Verificar tudo\" confere todos os arquivos mesmo sem mudanças (repara arquivos danificados).",
                             "Para cambiar la carpeta, copia el updater en la carpeta del juego (al lado de system_en). \"Verificar todo\" vuelve a revisar los archivos aunque no hayan cambiado (repara archivos rotos)."],
        ["s_open"]        = ["OPEN FOLDER", "ABRIR PASTA", "ABRIR CARPETA"],
        ["s_close"]       = ["CLOSE", "FECHAR", "CERRAR"],
        ["s_none"]        = ["(not configured)", "(não configurado)", "(sin configurar)"],
    };
}
