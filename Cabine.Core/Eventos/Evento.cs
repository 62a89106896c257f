/*
 * An event: its id (also the name of its folder under the events root), the name the operator
 * gave it, when it was created, its settings and its art templates. Saved as evento.json by
 * RepositorioEventos. ArtesAtivas are the templates offered to guests: switched on and with their
 * photo spaces marked.
 */
using System.Text.Json.Serialization;

namespace Cabine.Core.Eventos;

/// <summary>Um evento da cabine (evento.json).</summary>
public sealed class Evento
{
    /// <summary>Identificador e nome da pasta do evento (ex.: "2025-03-08_Festa da Ana").</summary>
    public string Id { get; set; } = "";
    /// <summary>Nome do evento, como o operador digitou.</summary>
    public string Nome { get; set; } = "";
    /// <summary>Quando o evento foi criado.</summary>
    public DateTime CriadoEm { get; set; } = DateTime.Now;
    /// <summary>Configurações do evento.</summary>
    public ConfigEvento Config { get; set; } = new();
    /// <summary>Modelos de arte do evento, na ordem em que aparecem.</summary>
    public List<ArteEvento> Artes { get; set; } = [];

    /// <summary>Os modelos oferecidos ao convidado: ligados e com os espaços das fotos marcados.</summary>
    [JsonIgnore]
    public IEnumerable<ArteEvento> ArtesAtivas => Artes.Where(a => a.Ativa && a.FotosPorSessao > 0);
}
