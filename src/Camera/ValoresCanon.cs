/*
 * Turns raw 32-bit camera property values into Portuguese labels for the booth's screens.
 * Descrever is the single entry point for each property code: it sends each code that NomeAjuste
 * names to its own decoder or to the Iso, Aberturas and Velocidades tables. When a value is not
 * known, it falls back to a hex or decimal rendering. Quality, drive mode and save destination
 * have their own describers, and these also flag settings that keep a photo from reaching the
 * booth. All lookup data lives in static readonly fields set when the type initializes, so no call
 * depends on another having run first.
 */
using System.Collections.Generic;
using System.Linq;

namespace Cabine.App.Camera {
	// Decodificação dos valores da Canon (tipos UInt32 no SDK EDSDK).

	public static class ValoresCanon {
		/// <summary>
		/// Null, empty or whitespace names are rejected up front. Otherwise the trimmed name is
		/// compared with ModelosTestados ignoring case, so " canon eos r100 " counts as tested.
		/// </summary>
		public static bool EhModeloTestado(string nome) {
			return !string.IsNullOrWhiteSpace(nome) && ModelosTestados.Any(m => string.Equals(m, nome.Trim(), System.StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Builds on EhModeloTestado, so the same trimming and case rules decide which label is
		/// shown.
		/// </summary>
		public static string SituacaoModelo(string nome) {
			if (!EhModeloTestado(nome)) {
				return "Modelo ainda não testado";
			}
			return "Modelo testado";
		}

		// Qualidade: formato principal nos bits 20‑23 e formato secundário nos bits 4‑7.
		public static (uint, uint) FormatosQualidade(uint valor) {
			// Shifts and then masks with 15 to keep four bits for each format; for example,
			// 0x00200010 yields (2, 1).
			return (valor >> 20 & 15u, valor >> 4 & 15u);
		}

		/// <summary>
		/// Codes 2, 4 and 6 are the same ones that DescreverQualidade's local Nome labels RAW, so
		/// the two lists must change together.
		/// </summary>
		public static bool FormatoRaw(uint formato) {
			bool result;
			switch (formato) {
				case 2u:
				case 4u:
				case 6u:
					result = true;
					break;
				default:
					result = false;
					break;
			}
			return result;
		}

		public static bool FormatoHeif(uint formato) {
			// Code 8 is also the one Nome labels HEIF.
			return formato == 8u;
		}

		public static string DescreverQualidade(uint valor) {
			// Maps one four-bit format code to a label; unlisted codes give an empty string, which
			// the filter below drops.
			static string Nome(uint f) {
				string result;
				switch (f) {
					case 1u:
						result = "JPEG";
						break;
					case 2u:
					case 4u:
					case 6u:
						result = "RAW";
						break;
					case 8u:
						result = "HEIF";
						break;
					default:
						result = "";
						break;
				}
				return result;
			}

			// uint.MaxValue is treated as an unread value and returns before any JPEG warning is
			// attached.
			if (valor == uint.MaxValue) {
				return "desconhecida";
			}

			(uint principal, uint secundario) = FormatosQualidade(valor);
			// Empty names are dropped and duplicates are merged in their first order. So
			// 0x00100010, which is JPEG twice, prints once as JPEG, while 0x00200010 prints as RAW
			// + JPEG.
			List<string> nomes = new[] {
				Nome(principal),
				Nome(secundario)
			}.Where(n => n.Length > 0).Distinct().ToList();
			string result = ((nomes.Count == 0) ? $"desconhecida (0x{valor:X8})" : (string.Join(" + ", nomes) + $" (0x{valor:X8})"));
			// The warning is added whenever JPEG is absent, including when neither format code was
			// recognised.
			if (!nomes.Contains("JPEG")) {
				return result + " — ATENÇÃO: sem JPEG, a foto não chega na cabine";
			}
			return result;
		}

		public static string DescreverModoDisparo(uint valor) {
			string result;
			// Codes that are not listed fall back to a two-digit hex label, so unknown drive modes
			// still show up.
			switch (valor) {
				case 0u:
					result = "foto única";
					break;
				case 19u:
					result = "foto única silenciosa";
					break;
				// These seven codes must stay in step with the set in ModoDisparoContinuo.
				case 1u:
				case 4u:
				case 5u:
				case 18u:
				case 20u:
				case 21u:
				case 22u:
					result = "contínuo (pode tirar mais de uma foto)";
					break;
				case 7u:
					result = "autodisparador com várias fotos";
					break;
				case 16u:
					result = "autodisparador de 10 s";
					break;
				case 17u:
					result = "autodisparador de 2 s";
					break;
				default:
					result = $"modo 0x{valor:X2}";
					break;
			}
			return result;
		}

		/// <summary>
		/// Same set as the continuous branch in DescreverModoDisparo; any change to that list has
		/// to be made in both places.
		/// </summary>
		public static bool ModoDisparoContinuo(uint valor) {
			bool result;
			switch (valor) {
				case 1u:
				case 4u:
				case 5u:
				case 18u:
				case 20u:
				case 21u:
				case 22u:
					result = true;
					break;
				default:
					result = false;
					break;
			}
			return result;
		}

		public static bool ModoDisparoAutodisparador(uint valor) {
			bool result;
			// The subtraction is unsigned, so any value under 16 wraps to a huge number. The check
			// therefore lets through only 7, 16 and 17, which matches the self-timer labels in
			// DescreverModoDisparo.
			if (valor != 7 && valor - 16 >= 2) {
				result = false;
			} else {
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Only 1, 2 and 3 have labels, and 1 carries the warning that the picture stays on the
		/// card; other values print as their decimal number.
		/// </summary>
		public static string DescreverDestino(uint valor) {
			string result;
			switch (valor) {
				case 1u:
					result = "só no cartão (a foto não chega na cabine)";
					break;
				case 2u:
					result = "no computador";
					break;
				case 3u:
					result = "no computador e no cartão";
					break;
				default:
					result = $"valor {valor}";
					break;
			}
			return result;
		}

		/// <summary>
		/// Its codes are the same set that Descrever switches on; anything else prints as hex
		/// without leading zeros.
		/// </summary>
		public static string NomeAjuste(uint propriedade) {
			string result;
			switch (propriedade) {
				case Edsdk.PropWhiteBalance:
					result = "Balanço de branco";
					break;
				case Edsdk.PropColorTemperature:
					result = "Temperatura de cor";
					break;
				case Edsdk.PropIsoSpeed:
					result = "ISO";
					break;
				case Edsdk.PropAv:
					result = "Abertura";
					break;
				case Edsdk.PropTv:
					result = "Velocidade";
					break;
				case Edsdk.PropExposureCompensation:
					result = "Compensação de exposição";
					break;
				case Edsdk.PropPictureStyle:
					result = "Estilo de imagem";
					break;
				case Edsdk.PropAeMode:
					result = "Modo da câmera";
					break;
				default:
					result = $"Ajuste 0x{propriedade:X}";
					break;
			}
			return result;
		}

		/// <summary>
		/// descricao doubles as the out target of TryGetValue, and on a miss the hex fallback
		/// overwrites it, so the result is never null. Colour temperature prints as the raw number
		/// followed by K, and properties that are not listed print as plain decimal.
		/// </summary>
		public static string Descrever(uint propriedade, uint valor) {
			string descricao;
			switch (propriedade) {
				case Edsdk.PropWhiteBalance:
					descricao = BalancoBranco(valor);
					break;
				case Edsdk.PropColorTemperature:
					descricao = $"{valor} K";
					break;
				case Edsdk.PropIsoSpeed:
					descricao = (Iso.TryGetValue(valor, out descricao) ? descricao : $"ISO 0x{valor:X2}");
					break;
				case Edsdk.PropAv:
					descricao = (Aberturas.TryGetValue(valor, out descricao) ? ("f/" + descricao) : $"f 0x{valor:X2}");
					break;
				case Edsdk.PropTv:
					descricao = (Velocidades.TryGetValue(valor, out descricao) ? descricao : $"0x{valor:X2}");
					break;
				case Edsdk.PropExposureCompensation:
					descricao = Compensacao(valor);
					break;
				case Edsdk.PropPictureStyle:
					descricao = EstiloImagem(valor);
					break;
				case Edsdk.PropAeMode:
					descricao = ModoCamera(valor);
					break;
				default:
					descricao = valor.ToString();
					break;
			}
			return descricao;
		}

		/// <summary>
		/// The value is cast to int before the switch, so values above int.MaxValue show a negative
		/// number in the fallback; for example, uint.MaxValue gives Outro (-1).
		/// </summary>
		public static string BalancoBranco(uint valor) {
			string result;
			switch ((int)valor) {
				case 0:
					result = "Automático";
					break;
				case 1:
					result = "Luz do dia";
					break;
				case 2:
					result = "Nublado";
					break;
				case 3:
					result = "Tungstênio (luz amarela)";
					break;
				case 4:
					result = "Fluorescente (luz branca)";
					break;
				case 5:
					result = "Flash";
					break;
				case 6:
					result = "Manual (personalizado)";
					break;
				case 8:
					result = "Sombra";
					break;
				case 9:
					result = "Temperatura de cor (K)";
					break;
				case 10:
					result = "Personalizado PC-1";
					break;
				case 11:
					result = "Personalizado PC-2";
					break;
				case 12:
					result = "Personalizado PC-3";
					break;
				case 15:
					result = "Manual 2";
					break;
				case 16:
					result = "Manual 3";
					break;
				case 18:
					result = "Manual 4";
					break;
				case 19:
					result = "Manual 5";
					break;
				case 20:
					result = "Personalizado PC-4";
					break;
				case 21:
					result = "Personalizado PC-5";
					break;
				case 23:
					result = "Automático (prioridade branco)";
					break;
				default:
					result = $"Outro ({(int)valor})";
					break;
			}
			return result;
		}

		/// <summary>
		/// Unlisted modes print in decimal as Modo n, unlike the hex fallbacks used by the other
		/// decoders.
		/// </summary>
		public static string ModoCamera(uint valor) {
			string result;
			switch (valor) {
				case 0u:
					result = "P (programa)";
					break;
				case 1u:
					result = "Tv (prioridade de velocidade)";
					break;
				case 2u:
					result = "Av (prioridade de abertura)";
					break;
				case 3u:
					result = "M (manual) — recomendado";
					break;
				case 4u:
					result = "Bulb";
					break;
				case 5u:
					result = "A-DEP";
					break;
				case 6u:
					result = "DEP";
					break;
				case 7u:
					result = "Personalizado";
					break;
				case 8u:
					result = "Bloqueado";
					break;
				case 9u:
					result = "Automático verde";
					break;
				case 10u:
					result = "Retrato noturno";
					break;
				case 11u:
					result = "Esporte";
					break;
				case 12u:
					result = "Retrato";
					break;
				case 13u:
					result = "Paisagem";
					break;
				case 14u:
					result = "Close-up";
					break;
				case 15u:
					result = "Sem flash";
					break;
				case 19u:
					result = "Criativo automático";
					break;
				case 20u:
					result = "Filme";
					break;
				case 21u:
					result = "Foto dentro do vídeo";
					break;
				case 22u:
					result = "Cena inteligente";
					break;
				case 23u:
					result = "Cena";
					break;
				default:
					result = $"Modo {valor}";
					break;
			}
			return result;
		}

		/// <summary>
		/// Unlisted styles fall back to a two-digit hex label.
		/// </summary>
		public static string EstiloImagem(uint valor) {
			string result;
			switch (valor) {
				case 129u:
					result = "Padrão";
					break;
				case 130u:
					result = "Retrato";
					break;
				case 131u:
					result = "Paisagem";
					break;
				case 132u:
					result = "Neutro";
					break;
				case 133u:
					result = "Fiel";
					break;
				case 134u:
					result = "Monocromático";
					break;
				case 135u:
					result = "Automático";
					break;
				case 136u:
					result = "Detalhe fino";
					break;
				case 33u:
					result = "Usuário 1";
					break;
				case 34u:
					result = "Usuário 2";
					break;
				case 35u:
					result = "Usuário 3";
					break;
				case 65u:
					result = "PC 1";
					break;
				case 66u:
					result = "PC 2";
					break;
				case 67u:
					result = "PC 3";
					break;
				default:
					result = $"Estilo 0x{valor:X2}";
					break;
			}
			return result;
		}

		public static string Compensacao(uint valor) {
			// Only the low byte counts, and it is read as a signed number, so 0xFD becomes -3 and
			// 0x0B stays 11.
			sbyte b = (sbyte)(byte)(valor & 0xFFu);
			if (b == 0) {
				return "0";
			}
			string sinal = ((b > 0) ? "+" : "−");
			int passos = System.Math.Abs((int)b);
			// The magnitude is split into whole steps of 8 and a remainder, and remainders 3, 4
			// and 5 map to 1/3, 1/2 and 2/3. Traced examples: 0xFD gives −1/3, 0x0B (11) gives +1
			// 1/3, and 0x10 (16) gives +2.
			int inteiros = passos / 8;
			string fracao;
			switch (passos % 8) {
				case 3:
					fracao = "1/3";
					break;
				case 4:
					fracao = "1/2";
					break;
				case 5:
					fracao = "2/3";
					break;
				default:
					fracao = "";
					break;
			}
			// With no whole part, the sign and the fraction are joined without a space.
			if (inteiros != 0) {
				if (fracao.Length != 0) {
					return $"{sinal}{inteiros} {fracao}";
				}
				return $"{sinal}{inteiros}";
			}
			return sinal + fracao;
		}

		// Ajustes que a tela de ajustes pode alterar: balanço de branco, temperatura de cor, ISO, abertura,
		// velocidade, compensação de exposição e estilo de imagem.
		public static readonly uint[] AjustesEditaveis = new uint[]
		{
			Edsdk.PropWhiteBalance,
			Edsdk.PropColorTemperature,
			Edsdk.PropIsoSpeed,
			Edsdk.PropAv,
			Edsdk.PropTv,
			Edsdk.PropExposureCompensation,
			Edsdk.PropPictureStyle,
		};

		// --- Câmeras testadas na cabine. -------------------------------------------------------------------------------
		public static readonly string[] ModelosTestados = new string[]
		{
			"Canon EOS R100",
		};

		/// <summary>
		/// Descrever looks this up for Edsdk.PropIsoSpeed, and codes missing here fall back to ISO plus
		/// the hex code. Key 0x00 is the automatic setting.
		/// </summary>
		public static readonly System.Collections.Generic.Dictionary<uint, string> Iso = new System.Collections.Generic.Dictionary<uint, string>
		{
			[0x00] = "ISO automático",
			[0x28] = "ISO 6",
			[0x30] = "ISO 12",
			[0x38] = "ISO 25",
			[0x40] = "ISO 50",
			[0x48] = "ISO 100",
			[0x4B] = "ISO 125",
			[0x4D] = "ISO 160",
			[0x50] = "ISO 200",
			[0x53] = "ISO 250",
			[0x55] = "ISO 320",
			[0x58] = "ISO 400",
			[0x5B] = "ISO 500",
			[0x5D] = "ISO 640",
			[0x60] = "ISO 800",
			[0x63] = "ISO 1000",
			[0x65] = "ISO 1250",
			[0x68] = "ISO 1600",
			[0x6B] = "ISO 2000",
			[0x6D] = "ISO 2500",
			[0x70] = "ISO 3200",
			[0x73] = "ISO 4000",
			[0x75] = "ISO 5000",
			[0x78] = "ISO 6400",
			[0x7B] = "ISO 8000",
			[0x7D] = "ISO 10000",
			[0x80] = "ISO 12800",
			[0x83] = "ISO 16000",
			[0x85] = "ISO 20000",
			[0x88] = "ISO 25600",
			[0x8B] = "ISO 32000",
			[0x8D] = "ISO 40000",
			[0x90] = "ISO 51200",
			[0x98] = "ISO 102400",
		};

		/// <summary>
		/// Descrever uses this for Edsdk.PropAv and adds the f/ prefix. Some neighbouring codes
		/// share a label, such as 0x0C and 0x0D, so a label does not lead back to a single code.
		/// </summary>
		public static readonly System.Collections.Generic.Dictionary<uint, string> Aberturas = new System.Collections.Generic.Dictionary<uint, string>
		{
			[0x08] = "1",
			[0x0B] = "1.1",
			[0x0C] = "1.2",
			[0x0D] = "1.2",
			[0x10] = "1.4",
			[0x13] = "1.6",
			[0x14] = "1.8",
			[0x15] = "1.8",
			[0x18] = "2",
			[0x1B] = "2.2",
			[0x1C] = "2.5",
			[0x1D] = "2.5",
			[0x20] = "2.8",
			[0x23] = "3.2",
			[0x24] = "3.5",
			[0x25] = "3.5",
			[0x28] = "4",
			[0x2B] = "4.5",
			[0x2C] = "4.5",
			[0x2D] = "5",
			[0x30] = "5.6",
			[0x33] = "6.3",
			[0x34] = "6.7",
			[0x35] = "7.1",
			[0x38] = "8",
			[0x3B] = "9",
			[0x3C] = "9.5",
			[0x3D] = "10",
			[0x40] = "11",
			[0x43] = "13",
			[0x44] = "13",
			[0x45] = "14",
			[0x48] = "16",
			[0x4B] = "18",
			[0x4C] = "19",
			[0x4D] = "20",
			[0x50] = "22",
			[0x53] = "25",
			[0x54] = "27",
			[0x55] = "29",
			[0x58] = "32",
			[0x5B] = "36",
			[0x5C] = "38",
			[0x5D] = "40",
			[0x60] = "45",
			[0x63] = "51",
			[0x64] = "54",
			[0x65] = "57",
			[0x68] = "64",
			[0x6B] = "72",
			[0x6C] = "76",
			[0x6D] = "80",
			[0x70] = "91",
		};

		/// <summary>
		/// Descrever uses this for Edsdk.PropTv with no prefix. As in Aberturas, several labels
		/// repeat across neighbouring codes, and misses print as bare hex.
		/// </summary>
		public static readonly System.Collections.Generic.Dictionary<uint, string> Velocidades = new System.Collections.Generic.Dictionary<uint, string>
		{
			[0x0C] = "Bulb",
			[0x10] = "30\"",
			[0x13] = "25\"",
			[0x14] = "20\"",
			[0x15] = "20\"",
			[0x18] = "15\"",
			[0x1B] = "13\"",
			[0x1C] = "10\"",
			[0x1D] = "10\"",
			[0x20] = "8\"",
			[0x23] = "6\"",
			[0x24] = "6\"",
			[0x25] = "5\"",
			[0x28] = "4\"",
			[0x2B] = "3.2\"",
			[0x2C] = "3\"",
			[0x2D] = "2.5\"",
			[0x30] = "2\"",
			[0x33] = "1.6\"",
			[0x34] = "1.5\"",
			[0x35] = "1.3\"",
			[0x38] = "1\"",
			[0x3B] = "0.8\"",
			[0x3C] = "0.7\"",
			[0x3D] = "0.6\"",
			[0x40] = "0.5\"",
			[0x43] = "0.4\"",
			[0x44] = "0.3\"",
			[0x45] = "0.3\"",
			[0x48] = "1/4",
			[0x4B] = "1/5",
			[0x4C] = "1/6",
			[0x4D] = "1/6",
			[0x50] = "1/8",
			[0x53] = "1/10",
			[0x54] = "1/10",
			[0x55] = "1/13",
			[0x58] = "1/15",
			[0x5B] = "1/20",
			[0x5C] = "1/20",
			[0x5D] = "1/25",
			[0x60] = "1/30",
			[0x63] = "1/40",
			[0x64] = "1/45",
			[0x65] = "1/50",
			[0x68] = "1/60",
			[0x6B] = "1/80",
			[0x6C] = "1/90",
			[0x6D] = "1/100",
			[0x70] = "1/125",
			[0x73] = "1/160",
			[0x74] = "1/180",
			[0x75] = "1/200",
			[0x78] = "1/250",
			[0x7B] = "1/320",
			[0x7C] = "1/350",
			[0x7D] = "1/400",
			[0x80] = "1/500",
			[0x83] = "1/640",
			[0x84] = "1/750",
			[0x85] = "1/800",
			[0x88] = "1/1000",
			[0x8B] = "1/1250",
			[0x8C] = "1/1500",
			[0x8D] = "1/1600",
			[0x90] = "1/2000",
			[0x93] = "1/2500",
			[0x94] = "1/3000",
			[0x95] = "1/3200",
			[0x98] = "1/4000",
			[0x9B] = "1/5000",
			[0x9C] = "1/6000",
			[0x9D] = "1/6400",
			[0xA0] = "1/8000",
		};
	}
}
