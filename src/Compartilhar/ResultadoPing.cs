using System;

namespace Cabine.App.Compartilhar;

/// <summary>
/// Resultado do teste de conectividade com a API de compartilhamento.
/// </summary>
internal sealed record ResultadoPing(bool Ok, int Status, TimeSpan Tempo, DateTimeOffset? HoraNuvem)
{
    /// <summary>
    /// A nuvem foi efetivamente alcançada (Status=0 = nem resposta HTTP).
    /// Qualquer Status > 0 — mesmo 404/406/429 — prova que há rota com a internet.
    /// </summary>
    public bool Respondeu => Status > 0;
}
