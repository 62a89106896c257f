using System.Windows;
using System.Windows.Controls;

namespace Cabine.App;
/// <summary>As páginas do sistema, em ordem.</summary>
internal enum TelaPrevia
{
    /// <summary>Tela de entrada.</summary>
    Inicio,
    /// <summary>Termo.</summary>
    Termo,
    /// <summary>Cadastro.</summary>
    Cadastro,
    /// <summary>Escolha do modelo.</summary>
    EscolhaModelo,
    /// <summary>Contagem.</summary>
    Contagem,
    /// <summary>O pedido do sorriso.</summary>
    Sorria,
    /// <summary>Revisão.</summary>
    Revisao,
    /// <summary>Tela de processamento.</summary>
    Processando,
    /// <summary>Enfeitar a foto.</summary>
    Enfeitar,
    /// <summary>Tela de saída.</summary>
    Final,
    /// <summary>O QR de baixar a foto.</summary>
    QrCode,
    /// <summary>Digitação do e-mail.</summary>
    Email,
    /// <summary>Aviso.</summary>
    Aviso,
}
