/*
 * The library of animation videos of the mirror and the session steps. In the library folder a
 * video's first letter says its step: 'a' plays on the start screen, 'b' before each photo and 'c'
 * after it ("a1.mp4", "b_festa.mp4"); the other videos serve the processing and farewell steps. A
 * subfolder named after an event type (Casamento, Debutante…) holds that type's own videos. The
 * program ships its own animations in the Animacoes folder next to it: the processing and farewell
 * steps (imprimindo, obrigado), the logo entrance and type folders. A video may come in two
 * versions, name_h (landscape screen) and name_v (portrait screen). Sugerir fills the steps of the
 * settings from the videos of the folder.
 */
using System.IO.Compression;
using Cabine.Core.Config;
using Cabine.Core.Layout;

namespace Cabine.Core.Eventos;

/// <summary>Vídeos das animações: a biblioteca importada e os que vêm com o programa.</summary>
public static class BibliotecaAnimacoes
{
    private static readonly string[] Extensoes = [".mp4", ".mov", ".wmv", ".avi"];

    /// <summary>Pasta das animações que vêm com o programa.</summary>
    private static string PastaInclusa => Path.Combine(AppContext.BaseDirectory, "Animacoes");

    private static bool EhVideo(string arquivo) => Extensoes.Contains(Path.GetExtension(arquivo).ToLowerInvariant());

    private static List<string> VideosDe(string? pasta) => !string.IsNullOrWhiteSpace(pasta) && Directory.Exists(pasta)
        ? Directory.EnumerateFiles(pasta).Where(EhVideo).Order(StringComparer.OrdinalIgnoreCase).ToList()
        : [];

    /// <summary>O nome do vídeo começa pela letra (seguida de número, "_", "-", espaço ou nada)?</summary>
    private static bool DaLetra(string video, string letra)
    {
        var nome = Path.GetFileNameWithoutExtension(video);
        return letra.Length > 0 && nome.StartsWith(letra, StringComparison.OrdinalIgnoreCase)
            && (nome.Length == letra.Length || !char.IsLetter(nome[letra.Length]));
    }

    /// <summary>Os vídeos da pasta (sem as subpastas), por nome.</summary>
    public static List<string> Videos(string? pasta) => VideosDe(pasta);

    /// <summary>A pasta tem vídeos, soltos ou nas pastas dos tipos de evento?</summary>
    public static bool PastaValida(string? pasta)
        => VideosDe(pasta).Count > 0
           || (!string.IsNullOrWhiteSpace(pasta) && Directory.Exists(pasta)
               && Directory.EnumerateDirectories(pasta).Any(d => TipoDaPasta(Path.GetFileName(d)) is not null && VideosDe(d).Count > 0));

    /// <summary>O tipo de evento cujo nome a pasta tem (ex.: "Casamento"); nulo se nenhum.</summary>
    private static TipoExemplo? TipoDaPasta(string nome)
        => Enum.GetValues<TipoExemplo>().Where(t => t != TipoExemplo.Nenhum)
            .Select(t => (TipoExemplo?)t)
            .FirstOrDefault(t => string.Equals(nome, t.ToString(), StringComparison.OrdinalIgnoreCase)
                || string.Equals(nome, FotosExemplo.Nome(t!.Value), StringComparison.OrdinalIgnoreCase));

    /// <summary>A pasta própria do tipo de evento na biblioteca; nula se não houver.</summary>
    public static string? PastaDoTipo(string? pasta, TipoExemplo tipo)
    {
        if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta)) return null;
        return Directory.EnumerateDirectories(pasta)
            .FirstOrDefault(d => TipoDaPasta(Path.GetFileName(d)) == tipo && VideosDe(d).Count > 0);
    }

    /// <summary>A pasta do tipo que vale: a da biblioteca ou, sem ela, a que vem com o programa.</summary>
    public static string? PastaDoTipoEmUso(string? pasta, TipoExemplo tipo)
        => PastaDoTipo(pasta, tipo) ?? PastaDoTipo(PastaInclusa, tipo);

    /// <summary>
    /// Os vídeos da letra, um por modelo (as versões _h e _v contam uma vez). Com o tipo do evento,
    /// os da pasta do tipo, se ela tiver algum dessa letra; senão, os soltos na biblioteca.
    /// </summary>
    public static List<string> PorLetra(string? pasta, string letra, TipoExemplo? tipo = null)
    {
        if (tipo is { } t && PastaDoTipoEmUso(pasta, t) is { } pastaTipo)
        {
            var doTipo = VideosDe(pastaTipo).Where(v => DaLetra(v, letra)).DistinctBy(ChaveModelo, StringComparer.OrdinalIgnoreCase).ToList();
            if (doTipo.Count > 0) return doTipo;
        }
        return VideosDe(pasta).Where(v => DaLetra(v, letra)).DistinctBy(ChaveModelo, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>O modelo do vídeo: o nome sem a extensão e sem a versão _h/_v.</summary>
    public static string ChaveModelo(string video)
    {
        var nome = Path.GetFileNameWithoutExtension(video);
        return nome.EndsWith("_h", StringComparison.OrdinalIgnoreCase) || nome.EndsWith("_v", StringComparison.OrdinalIgnoreCase)
            ? nome[..^2] : nome;
    }

    /// <summary>Os vídeos sem os dos modelos desligados.</summary>
    public static List<string> SemDesligadas(List<string> videos, List<string>? desligadas)
        => desligadas is null || desligadas.Count == 0
            ? videos
            : videos.Where(v => !desligadas.Contains(ChaveModelo(v), StringComparer.OrdinalIgnoreCase)).ToList();

    /// <summary>
    /// O arquivo de um vídeo guardado pelo nome: na pasta do tipo do evento ou na biblioteca;
    /// nulo sem nome ou se o arquivo sumiu.
    /// </summary>
    public static string? Caminho(ConfigAnimacoes config, string? arquivo, TipoExemplo? tipo = null)
    {
        if (string.IsNullOrWhiteSpace(arquivo) || string.IsNullOrWhiteSpace(config.Pasta)) return null;
        var pastas = new[] { tipo is { } t ? PastaDoTipo(config.Pasta, t) : null, config.Pasta };
        return pastas.Where(p => p is not null)
            .Select(p => NomesArquivo.Dentro(p!, arquivo))
            .FirstOrDefault(c => c is not null && File.Exists(c));
    }

    /// <summary>O vídeo fixo da tela inicial; nulo sem escolha.</summary>
    public static string? Inicial(ConfigAnimacoes config, TipoExemplo tipo) => Caminho(config, config.Inicial, tipo);

    /// <summary>
    /// O vídeo de uma etapa (imprimindo, obrigado): nulo guardado usa o que vem com o programa,
    /// vazio é "nenhum", um nome é o vídeo da biblioteca.
    /// </summary>
    public static string? Etapa(ConfigAnimacoes config, string? arquivo, TipoExemplo tipo, string inclusa)
        => arquivo is null ? EtapaInclusa(inclusa) : Caminho(config, arquivo, tipo);

    private static string? EtapaInclusa(string chave)
        => VideosDe(PastaInclusa).FirstOrDefault(v => ChaveModelo(v).Equals(chave, StringComparison.OrdinalIgnoreCase));

    /// <summary>O programa traz um vídeo próprio para a etapa?</summary>
    public static bool TemEtapaInclusa(string chave) => EtapaInclusa(chave) is not null;

    /// <summary>Todos os vídeos que vêm com o programa (com os das pastas dos tipos).</summary>
    public static List<string> Inclusas() => Directory.Exists(PastaInclusa)
        ? Directory.EnumerateFiles(PastaInclusa, "*", SearchOption.AllDirectories).Where(EhVideo).ToList()
        : [];

    /// <summary>A entrada do logo na tela inicial, na orientação da tela; nula se não houver.</summary>
    public static string? LogoInicio(bool deitado)
    {
        var logo = VideosDe(PastaInclusa).FirstOrDefault(v => ChaveModelo(v).Equals("logo", StringComparison.OrdinalIgnoreCase));
        return logo is null ? null : VersaoParaTela(logo, deitado);
    }

    /// <summary>A versão do vídeo para a tela (_h deitada, _v em pé), se existir; senão o próprio.</summary>
    public static string VersaoParaTela(string video, bool deitado)
    {
        var nome = Path.GetFileNameWithoutExtension(video);
        if (ChaveModelo(video).Length == nome.Length) return video;
        var outra = Path.Combine(Path.GetDirectoryName(video) ?? "",
            ChaveModelo(video) + (deitado ? "_h" : "_v") + Path.GetExtension(video));
        return File.Exists(outra) ? outra : video;
    }

    /// <summary>
    /// Preenche as etapas com os vídeos da pasta: a tela inicial com o vídeo 'a' (sorteando se
    /// houver mais de um), 'b' antes da foto, 'c' depois (se houver), e Imprimindo e Despedida
    /// com os vídeos desses nomes ou, sem eles, com os do programa.
    /// </summary>
    public static void Sugerir(ConfigAnimacoes config)
    {
        var iniciais = PorLetra(config.Pasta, "a");
        config.InicialTrocando = iniciais.Count > 1;
        config.Inicial = iniciais.Count == 1 ? Path.GetFileName(iniciais[0]) : null;
        config.LetraAntesDaFoto = "b";
        config.LetraDepoisDaFoto = PorLetra(config.Pasta, "c").Count > 0 ? "c" : "";
        var outros = VideosDe(config.Pasta).Where(v => !new[] { "a", "b", "c" }.Any(l => DaLetra(v, l))).ToList();
        config.Processando = outros.Where(v => Contem(v, "imprim", "process")).Select(Path.GetFileName).FirstOrDefault();
        config.Fim = outros.Where(v => Contem(v, "obrigad", "fim", "tchau")).Select(Path.GetFileName).FirstOrDefault();

        static bool Contem(string video, params string[] partes)
            => partes.Any(p => Path.GetFileName(video).Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A origem (pasta ou .zip) só tem vídeos dentro das pastas dos tipos de evento?</summary>
    public static bool SoPastasDeTipo(string origem)
    {
        var entradas = Entradas(origem);
        return entradas.Count > 0 && entradas.All(e => e.Tipo is not null);
    }

    /// <summary>
    /// Copia (de uma pasta) ou extrai (de um .zip) os vídeos para o destino, mantendo as pastas
    /// dos tipos de evento; os demais ficam soltos no destino. Devolve quantos vídeos vieram.
    /// </summary>
    public static int Importar(string origem, string destino)
    {
        int quantos = 0;
        Directory.CreateDirectory(destino);
        bool zip = File.Exists(origem);
        using var arquivoZip = zip ? ZipFile.OpenRead(origem) : null;
        foreach (var (caminho, tipo) in Entradas(origem))
        {
            var pasta = tipo is null ? destino : Path.Combine(destino, tipo);
            Directory.CreateDirectory(pasta);
            var alvo = Path.Combine(pasta, Path.GetFileName(caminho));
            if (arquivoZip is not null) arquivoZip.GetEntry(caminho)!.ExtractToFile(alvo, overwrite: true);
            else File.Copy(caminho, alvo, overwrite: true);
            quantos++;
        }
        return quantos;
    }

    /// <summary>
    /// Os vídeos da origem: o caminho (ou o nome da entrada do .zip) e a pasta do tipo de evento
    /// em que estão (nula se fora de uma).
    /// </summary>
    private static List<(string Caminho, string? Tipo)> Entradas(string origem)
    {
        string? PastaTipo(string? pai) => pai is not null && TipoDaPasta(pai) is not null ? pai : null;
        if (File.Exists(origem))
        {
            using var zip = ZipFile.OpenRead(origem);
            return zip.Entries.Where(e => e.Length > 0 && EhVideo(e.Name))
                .Select(e => (e.FullName, PastaTipo(Path.GetFileName(Path.GetDirectoryName(e.FullName)))))
                .ToList();
        }
        if (!Directory.Exists(origem)) return [];
        return Directory.EnumerateFiles(origem, "*", SearchOption.AllDirectories).Where(EhVideo)
            .Select(v => (v, Path.GetRelativePath(origem, Path.GetDirectoryName(v)!) == "."
                ? null : PastaTipo(Path.GetFileName(Path.GetDirectoryName(v)))))
            .ToList();
    }

    /// <summary>
    /// Procura a biblioteca: primeiro na pasta de dados (ela ou uma subpasta com vídeos, a mais
    /// recente), que serve como está; depois, nas outras pastas, uma pasta ou .zip de animações
    /// ("anima…" no nome), que precisa ser copiada. Nulo se nada foi achado.
    /// </summary>
    public static (string Pasta, bool PrecisaCopiar)? Localizar(string pastaDados, IEnumerable<string> outras)
    {
        if (PastaValida(pastaDados)) return (pastaDados, false);
        if (Directory.Exists(pastaDados)
            && Directory.EnumerateDirectories(pastaDados).Where(PastaValida)
                .OrderByDescending(Directory.GetLastWriteTimeUtc).FirstOrDefault() is { } subpasta)
            return (subpasta, false);
        foreach (var pasta in outras.Where(Directory.Exists))
        {
            var candidatos = Directory.EnumerateFileSystemEntries(pasta)
                .Where(c => Path.GetFileName(c).Contains("anima", StringComparison.OrdinalIgnoreCase))
                .Where(c => Directory.Exists(c) || c.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            foreach (var candidato in candidatos)
            {
                try
                {
                    if (Entradas(candidato).Count > 0) return (candidato, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
            }
        }
        return null;
    }
}
