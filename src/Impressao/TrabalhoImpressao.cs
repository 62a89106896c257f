/*
 * One print order for the service's queue: the sheet as JPEG (always a 10x15 page at 300 dpi), its
 * paper format, how many copies and the job name the Windows queue shows. Names starting with
 * "Teste " mark test pages, whose refunds touch only the paper count.
 */
using Cabine.Core.Layout;

namespace Cabine.App.Impressao;

/// <summary>Um pedido de impressão: a folha em JPEG, o formato do papel, as cópias e o nome do trabalho na fila.</summary>
public sealed record TrabalhoImpressao(byte[] Jpeg, FormatoArte Formato, int Copias, string Nome);
