/*
 * Where the booth's animation videos are and which one plays at each step: the start screen (one
 * fixed video or a different one each time), the videos by letter before and after each photo,
 * while processing and at the end.
 */
namespace Cabine.Core.Config;

/// <summary>Animações (vídeos) das etapas da sessão.</summary>
public sealed class ConfigAnimacoes
{
    /// <summary>As animações estão ligadas.</summary>
    public bool Ativas { get; set; }
    /// <summary>Mostra as animações em qualquer equipamento (não só no espelho).</summary>
    public bool EmTodosEquipamentos { get; set; }
    /// <summary>Pasta dos vídeos; vazia usa os vídeos que vêm com o programa.</summary>
    public string? Pasta { get; set; }
    /// <summary>Vídeo da tela inicial; nulo sem vídeo.</summary>
    public string? Inicial { get; set; }
    /// <summary>A tela inicial sorteia um vídeo diferente a cada vez.</summary>
    public bool InicialTrocando { get; set; }
    /// <summary>Letra dos vídeos antes de cada foto ("" desliga).</summary>
    public string LetraAntesDaFoto { get; set; } = "b";
    /// <summary>Letra dos vídeos depois de cada foto ("" desliga).</summary>
    public string LetraDepoisDaFoto { get; set; } = "";
    /// <summary>Vídeo enquanto a foto é processada/impressa; nulo sem vídeo.</summary>
    public string? Processando { get; set; }
    /// <summary>Vídeo do fim da sessão; nulo sem vídeo.</summary>
    public string? Fim { get; set; }
}
