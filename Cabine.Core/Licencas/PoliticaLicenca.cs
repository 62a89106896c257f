/*
 * The cloud's licence policy (/lic/politica): whether the account's booths must have a licence.
 * ServicoLicenca polls it; once the cloud requires the licence, the setting is switched on in this
 * computer's config and is never switched off from here.
 */
using System.Text.Json;
using Cabine.Core.Config;

namespace Cabine.Core.Licencas;

/// <summary>Política de licença da nuvem.</summary>
public static class PoliticaLicenca
{
    /// <summary>Entre uma consulta e a seguinte.</summary>
    public static readonly TimeSpan Intervalo = TimeSpan.FromHours(1);

    /// <summary>Depois de uma consulta sem resposta.</summary>
    public static readonly TimeSpan IntervaloSemResposta = TimeSpan.FromMinutes(10);

    /// <summary>Tempo máximo de uma consulta.</summary>
    public static readonly TimeSpan Limite = TimeSpan.FromSeconds(15);

    /// <summary>Lê a resposta ({"exigida": true}); null quando ela não diz.</summary>
    public static bool? Ler(string? corpo)
    {
        if (string.IsNullOrWhiteSpace(corpo))
        {
            return null;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(corpo);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("exigida", out JsonElement exigida)
                && exigida.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? exigida.GetBoolean()
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Liga a exigência no config quando a nuvem exige (nunca desliga); true quando mudou.</summary>
    public static bool Aplicar(ConfigCabine config, bool exigida)
    {
        if (!exigida || config.ExigirLicencaNuvem)
        {
            return false;
        }

        config.ExigirLicencaNuvem = true;
        return true;
    }
}
