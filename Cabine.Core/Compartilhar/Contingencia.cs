/*
 * The booth's plan B for when the internet is down: guests join the booth's own Wi-Fi (by a QR
 * with the network's login) and download their photo from the local photo server. FaltaNoPlanoB
 * says what is still missing for that to work.
 */
using System.Text;

namespace Cabine.Core.Compartilhar;

/// <summary>O plano B sem internet: o Wi-Fi do equipamento e o servidor de fotos local.</summary>
public static class Contingencia
{
    /// <summary>O texto do QR que conecta o celular ao Wi-Fi (formato WIFI: que as câmeras dos celulares entendem).</summary>
    public static string ConteudoQrWifi(string nome, string senha)
        => senha.Length == 0
            ? $"WIFI:T:nopass;S:{Escapar(nome)};;"
            : $"WIFI:T:WPA;S:{Escapar(nome)};P:{Escapar(senha)};;";

    /// <summary>O que falta para o plano B funcionar; null quando está pronto.</summary>
    public static string? FaltaNoPlanoB(string? wifiNome, bool servidorRodando, bool temRedeLocal)
    {
        if (string.IsNullOrWhiteSpace(wifiNome))
            return "Falta o nome do Wi-Fi do equipamento (seção Compartilhar): sem ele, o convidado não sabe em que rede entrar se a internet cair.";
        if (!temRedeLocal)
            return "O computador não está em nenhuma rede: ligue o Wi-Fi ou o roteador do equipamento.";
        if (!servidorRodando)
            return "O servidor de fotos local não está ligado: sem ele, ninguém baixa a foto se a internet cair.";
        return null;
    }

    /// <summary>Barra invertida antes de \ ; , : e aspas, como o formato pede.</summary>
    private static string Escapar(string texto)
    {
        var saida = new StringBuilder(texto.Length);
        foreach (char c in texto)
        {
            if (c is '\\' or ';' or ',' or ':' or '"') saida.Append('\\');
            saida.Append(c);
        }
        return saida.ToString();
    }
}
