/*
 * The events on disk. Each event is a folder under the root named by its id, holding evento.json
 * (the previous version kept as evento.json.bak, read when the json is missing or unreadable),
 * estado.json with the counters, the art PNGs, the folders of originals, sheets, digital copies
 * and discarded photos, and the Layout folder with the files the layout editor uses and the saved
 * layout project of each art. Opening the repository creates the root folder and throws when it
 * cannot, so ContextoCabine can fall back to another folder.
 */
using Cabine.Core.Infra;
using Cabine.Core.Layout;

namespace Cabine.Core.Eventos;

/// <summary>Eventos gravados em pastas sob uma pasta-raiz.</summary>
public sealed class RepositorioEventos
{
    private const string ArquivoEvento = "evento.json";
    private const string ArquivoEstado = "estado.json";

    /// <summary>Abre (e cria, se preciso) a pasta-raiz; lança se ela não pode ser usada.</summary>
    public RepositorioEventos(string pastaRaiz)
    {
        if (string.IsNullOrWhiteSpace(pastaRaiz))
            throw new ArgumentException("Pasta de eventos vazia.", nameof(pastaRaiz));
        Directory.CreateDirectory(pastaRaiz);
        PastaRaiz = pastaRaiz;
    }

    /// <summary>A pasta-raiz dos eventos, como foi aberta.</summary>
    public string PastaRaiz { get; }

    /// <summary>A pasta do evento.</summary>
    public string Pasta(Evento evento) => Path.Combine(PastaRaiz, evento.Id);
    /// <summary>As fotos originais, como saíram da câmera.</summary>
    public string PastaOriginais(Evento evento) => Path.Combine(Pasta(evento), "Originais");
    /// <summary>As folhas montadas para imprimir.</summary>
    public string PastaImpressoes(Evento evento) => Path.Combine(Pasta(evento), "Impressoes");
    /// <summary>As fotos digitais (QR code, galeria, nuvem).</summary>
    public string PastaDigital(Evento evento) => Path.Combine(Pasta(evento), "Digital");
    /// <summary>As fotos repetidas ou canceladas.</summary>
    public string PastaDescartadas(Evento evento) => Path.Combine(Pasta(evento), "Descartadas");
    /// <summary>Imagens e letras usadas pelo editor de layout, e os projetos salvos das artes.</summary>
    public string PastaRecursosLayout(Evento evento) => Path.Combine(Pasta(evento), "Layout");

    /// <summary>O arquivo PNG da arte.</summary>
    public string CaminhoArte(Evento evento, ArteEvento arte) => Path.Combine(Pasta(evento), arte.Arquivo);

    /// <summary>Cria a pasta do evento e as pastas das fotos.</summary>
    public void CriarPastas(Evento evento)
    {
        foreach (var pasta in new[] { PastaOriginais(evento), PastaImpressoes(evento), PastaDigital(evento), PastaDescartadas(evento) })
            Directory.CreateDirectory(pasta);
    }

    /// <summary>Os eventos da pasta-raiz, do mais novo para o mais antigo.</summary>
    public List<Evento> Listar()
    {
        var eventos = new List<Evento>();
        foreach (var pasta in Directory.EnumerateDirectories(PastaRaiz))
        {
            if (!File.Exists(Path.Combine(pasta, ArquivoEvento)) && !File.Exists(Path.Combine(pasta, ArquivoEvento + ".bak")))
                continue;
            if (Carregar(Path.GetFileName(pasta)) is { } evento) eventos.Add(evento);
        }
        return eventos.OrderByDescending(e => e.CriadoEm).ToList();
    }

    /// <summary>
    /// Lê o evento; sem evento.json legível, usa o evento.json.bak. Nulo quando nenhum dos dois
    /// pôde ser lido. O id é sempre o nome da pasta.
    /// </summary>
    public Evento? Carregar(string id)
    {
        var pasta = Path.Combine(PastaRaiz, id);
        foreach (var arquivo in new[] { Path.Combine(pasta, ArquivoEvento), Path.Combine(pasta, ArquivoEvento + ".bak") })
        {
            if (!File.Exists(arquivo)) continue;
            try
            {
                if (System.Text.Json.JsonSerializer.Deserialize<Evento>(File.ReadAllText(arquivo), ArquivoJson.Opcoes) is { } evento)
                {
                    evento.Id = id;
                    return evento;
                }
            }
            catch (Exception ex) { Log.Aviso("Evento ilegível: " + arquivo, ex); }
        }
        return null;
    }

    /// <summary>Grava o evento.json, guardando a versão anterior em evento.json.bak.</summary>
    public void Salvar(Evento evento)
    {
        var arquivo = Path.Combine(Pasta(evento), ArquivoEvento);
        if (File.Exists(arquivo)) File.Copy(arquivo, arquivo + ".bak", overwrite: true);
        ArquivoJson.Salvar(arquivo, evento);
    }

    /// <summary>Os contadores do evento; sem arquivo, zerados.</summary>
    public EstadoEvento CarregarEstado(Evento evento)
        => ArquivoJson.Carregar(Path.Combine(Pasta(evento), ArquivoEstado), () => new EstadoEvento());

    /// <summary>Grava os contadores do evento.</summary>
    public void SalvarEstado(Evento evento, EstadoEvento estado)
        => ArquivoJson.Salvar(Path.Combine(Pasta(evento), ArquivoEstado), estado);

    /// <summary>
    /// Cria o evento com as artes PNG: pasta "aaaa-mm-dd_nome" (com " (2)"… se já existir), as
    /// artes copiadas e o tipo de exemplo sugerido pelo nome. Devolve também os avisos e as
    /// artes recusadas; sem pasta, o evento é nulo.
    /// </summary>
    public (Evento? Evento, List<string> Mensagens) Criar(string nome, IEnumerable<string> artes)
    {
        var hoje = DateTime.Now.ToString("yyyy-MM-dd");
        var id = hoje + "_" + NomesArquivo.Sanitizar(nome, 60);
        for (var n = 2; Directory.Exists(Path.Combine(PastaRaiz, id)); n++)
            id = $"{hoje}_{NomesArquivo.Sanitizar(nome, 60)} ({n})";
        var evento = new Evento { Id = id, Nome = nome.Trim(), CriadoEm = DateTime.Now };
        evento.Config.TipoExemplo = FotosExemplo.SugerirPeloNome(nome);
        try
        {
            CriarPastas(evento);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Erro("Falha ao criar a pasta do evento " + id + ".", ex);
            return (null, ["Não foi possível criar a pasta do evento."]);
        }
        var mensagens = new List<string>();
        foreach (var caminho in artes)
        {
            var (arte, avisos) = Importar(evento, caminho);
            var arquivo = Path.GetFileName(caminho);
            if (arte is null) mensagens.Add(arquivo + ": não adicionada. " + string.Join(" ", avisos));
            else mensagens.AddRange(avisos.Select(a => arquivo + ": " + a));
        }
        Salvar(evento);
        Log.Info($"Evento criado: {id} ({evento.Artes.Count} arte(s)).");
        return (evento, mensagens);
    }

    /// <summary>
    /// Analisa a arte PNG e a copia para o evento, ainda sem os espaços das fotos marcados.
    /// Devolve a arte (nula se recusada) e os avisos ou erros da análise.
    /// </summary>
    public (ArteEvento? Arte, List<string> Pendencias) AdicionarArte(Evento evento, string arquivo)
    {
        var resultado = Importar(evento, arquivo);
        if (resultado.Arte is not null) Salvar(evento);
        return resultado;
    }

    private (ArteEvento? Arte, List<string> Pendencias) Importar(Evento evento, string arquivo)
    {
        var analise = AnalisadorArte.Analisar(arquivo);
        if (!analise.Valida) return (null, [.. analise.Erros]);
        string? copia = CopiarArte(evento, arquivo, out var erro);
        if (copia is null) return (null, [erro!]);
        var arte = new ArteEvento
        {
            Nome = Path.GetFileNameWithoutExtension(arquivo),
            Arquivo = copia,
            Formato = analise.Formato!.Value,
            LarguraArte = analise.LarguraArte,
            AlturaArte = analise.AlturaArte,
        };
        evento.Artes.Add(arte);
        return (arte, [.. analise.Avisos]);
    }

    /// <summary>
    /// Troca o PNG da arte por outro (analisado antes). Os espaços das fotos e o layout salvo
    /// são apagados: a arte nova precisa ser marcada de novo.
    /// </summary>
    public (bool Sucesso, List<string> Mensagens) TrocarArte(Evento evento, ArteEvento arte, string arquivo)
    {
        var analise = AnalisadorArte.Analisar(arquivo);
        if (!analise.Valida) return (false, [.. analise.Erros]);
        string? copia = CopiarArte(evento, arquivo, out var erro);
        if (copia is null) return (false, [erro!]);
        var projetoAntigo = ArquivoProjeto(evento, arte.Arquivo);
        if (File.Exists(projetoAntigo)) File.Delete(projetoAntigo);
        arte.Arquivo = copia;
        arte.Formato = analise.Formato!.Value;
        arte.LarguraArte = analise.LarguraArte;
        arte.AlturaArte = analise.AlturaArte;
        arte.Buracos = [];
        arte.Poses = [];
        arte.Qrs = [];
        Salvar(evento);
        return (true, [.. analise.Avisos]);
    }

    /// <summary>Copia a arte para a pasta do evento sem sobrescrever; nulo (com o erro) se falhar.</summary>
    private string? CopiarArte(Evento evento, string arquivo, out string? erro)
    {
        erro = null;
        try
        {
            Directory.CreateDirectory(Pasta(evento));
            var destino = NomesArquivo.CaminhoLivre(Path.Combine(Pasta(evento), Path.GetFileName(arquivo)));
            File.Copy(arquivo, destino);
            return Path.GetFileName(destino);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Aviso("Falha ao copiar a arte " + arquivo + " para o evento.", ex);
            erro = "Não foi possível copiar a arte para a pasta do evento.";
            return null;
        }
    }

    /// <summary>
    /// Copia um arquivo (imagem, letra) para a pasta do layout e devolve o nome guardado. Um
    /// arquivo que já está lá, ou igual a um de mesmo nome, não é copiado de novo.
    /// </summary>
    public string ImportarRecurso(Evento evento, string arquivo)
    {
        var pasta = PastaRecursosLayout(evento);
        Directory.CreateDirectory(pasta);
        var destino = Path.Combine(pasta, Path.GetFileName(arquivo));
        if (string.Equals(Path.GetFullPath(destino), Path.GetFullPath(arquivo), StringComparison.OrdinalIgnoreCase))
            return Path.GetFileName(destino);
        if (File.Exists(destino) && File.ReadAllBytes(destino).AsSpan().SequenceEqual(File.ReadAllBytes(arquivo)))
            return Path.GetFileName(destino);
        destino = NomesArquivo.CaminhoLivre(destino);
        File.Copy(arquivo, destino);
        return Path.GetFileName(destino);
    }

    /// <summary>
    /// O projeto de layout da arte: o salvo pelo editor ou, numa arte importada, os espaços das
    /// fotos nos recortes transparentes e a arte por cima.
    /// </summary>
    public ProjetoLayout AbrirLayout(Evento evento, ArteEvento arte)
    {
        var salvo = ArquivoProjeto(evento, arte.Arquivo);
        if (File.Exists(salvo) && ArquivoJson.Carregar<ProjetoLayout?>(salvo, () => null) is { } projeto)
            return projeto;
        var caminho = CaminhoArte(evento, arte);
        return AnalisadorArte.Analisar(caminho).Projeto(ImportarRecurso(evento, caminho));
    }

    /// <summary>
    /// Desenha o projeto e grava a arte (nova, quando <paramref name="arte"/> é nula) com os
    /// espaços e as poses, e o projeto para editar depois. Recusa (arte nula) quando algum espaço
    /// de foto fica fora da folha.
    /// </summary>
    public (ArteEvento? Arte, List<string> Mensagens) SalvarLayout(Evento evento, ArteEvento? arte, ProjetoLayout projeto, string nome)
    {
        var (fundo, buracos) = RenderizadorLayout.Renderizar(projeto, PastaRecursosLayout(evento), 1d);
        using (fundo)
        {
            if (buracos.Count != projeto.EspacosDeFoto)
                return (null, ["Há espaço de foto fora da arte. Arraste-o para dentro e salve de novo."]);
            var nomeLimpo = string.IsNullOrWhiteSpace(nome) ? "Layout" : nome.Trim();
            Directory.CreateDirectory(Pasta(evento));
            var arquivo = arte?.Arquivo ?? Path.GetFileName(NomesArquivo.CaminhoLivre(Path.Combine(Pasta(evento),
                (NomesArquivo.Sanitizar(nomeLimpo, 60) is { Length: > 0 } n ? n : "Layout") + ".png")));
            var temporario = Path.Combine(Pasta(evento), arquivo + ".tmp");
            File.WriteAllBytes(temporario, Imagens.ParaPng(fundo));
            File.Move(temporario, Path.Combine(Pasta(evento), arquivo), overwrite: true);
            ArquivoJson.Salvar(ArquivoProjeto(evento, arquivo), projeto);

            if (arte is null)
            {
                arte = new ArteEvento();
                evento.Artes.Add(arte);
            }
            arte.Nome = nomeLimpo;
            arte.Arquivo = arquivo;
            arte.Formato = projeto.Formato;
            arte.LarguraArte = fundo.Width;
            arte.AlturaArte = fundo.Height;
            arte.Buracos = buracos;
            arte.Poses = projeto.Poses();
            arte.Qrs = projeto.Qrs.Select(q => q.Copiar()).ToList();
        }
        Salvar(evento);
        Log.Info($"Layout \"{arte.Nome}\" salvo no evento {evento.Id}.");
        return (arte, []);
    }

    /// <summary>O projeto de layout salvo de uma arte, na pasta do layout.</summary>
    private string ArquivoProjeto(Evento evento, string arquivoArte)
        => Path.Combine(PastaRecursosLayout(evento), Path.GetFileNameWithoutExtension(arquivoArte) + ".layout.json");
}
