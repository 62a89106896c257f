/*
 * Finds the photo of a session code for the local photo server. The code is looked up in the
 * upload records of the events (Envios/Pendentes, then Envios/Enviados, one JSON per session with
 * its Codigo and the Arquivo of the photo), the active event first, and the recorded path is
 * resolved by RegistrosEnvio.AcharFoto. A found code is kept in _cache; a code not found is not
 * looked up again for ten seconds, so a phone repeating a wrong code doesn't scan the disk each time.
 */
using System.IO;
using System.Text.Json;

namespace Cabine.App.Compartilhar;

internal sealed partial class ServidorFotos
{
	/// <summary>Por quanto tempo um código não encontrado deixa de ser procurado de novo.</summary>
	private static readonly TimeSpan EsperaNaoEncontrado = TimeSpan.FromSeconds(10);

	/// <summary>O arquivo da foto do código (letras e dígitos, já limpo); null se nenhum evento o tem.</summary>
	private string? ArquivoDoCodigo(string codigo)
	{
		var agora = DateTime.UtcNow;
		lock (_trava)
		{
			if (_naoEncontrados.TryGetValue(codigo, out var quando) && agora - quando < EsperaNaoEncontrado)
				return null;
		}
		string? achado = null;
		try
		{
			// The active event comes first; the others follow in folder order.
			var pastas = new List<string>();
			string? ativa = _pastaEventoAtivo?.Invoke();
			if (!string.IsNullOrWhiteSpace(ativa)) pastas.Add(ativa);
			string raiz = _pastaEventos();
			if (Directory.Exists(raiz))
				pastas.AddRange(Directory.EnumerateDirectories(raiz)
					.Where(p => ativa == null || !string.Equals(Path.GetFullPath(p), Path.GetFullPath(ativa), StringComparison.OrdinalIgnoreCase)));
			foreach (string pasta in pastas)
			{
				achado = ProcurarNoEvento(pasta, codigo);
				if (achado != null) break;
			}
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Core.Infra.Log.Aviso("Servidor de fotos: falha ao procurar a foto de um código.", ex);
		}
		lock (_trava)
		{
			if (achado != null)
			{
				if (_cache.Count > 5000) _cache.Clear();
				_cache[codigo] = achado;
				_naoEncontrados.Remove(codigo);
			}
			else
			{
				if (_naoEncontrados.Count > 1000) _naoEncontrados.Clear();
				_naoEncontrados[codigo] = agora;
			}
		}
		return achado;
	}

	/// <summary>
	/// Looks through one event's records. The lock keeps the upload service from moving a record
	/// from Pendentes to Enviados in the middle of the scan.
	/// </summary>
	private static string? ProcurarNoEvento(string pastaEvento, string codigo)
	{
		lock (RegistrosEnvio.Trava)
		{
			foreach (string sub in new[] { "Pendentes", "Enviados" })
			{
				string dir = Path.Combine(pastaEvento, "Envios", sub);
				if (!Directory.Exists(dir)) continue;
				foreach (string registro in Directory.EnumerateFiles(dir, "*.json"))
				{
					string? gravado;
					try
					{
						using JsonDocument doc = JsonDocument.Parse(LerTexto(registro));
						if (doc.RootElement.ValueKind != JsonValueKind.Object
							|| !doc.RootElement.TryGetProperty("Codigo", out var cod) || cod.ValueKind != JsonValueKind.String
							|| !string.Equals(cod.GetString(), codigo, StringComparison.OrdinalIgnoreCase))
							continue;
						gravado = doc.RootElement.TryGetProperty("Arquivo", out var arq) && arq.ValueKind == JsonValueKind.String ? arq.GetString() : null;
					}
					catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
					{
						// A record being written or broken is skipped; the next request reads it again.
						continue;
					}
					if (RegistrosEnvio.AcharFoto(gravado, pastaEvento) is { } foto) return foto;
				}
			}
		}
		return null;
	}
}
