/*
 * Runs a setup action on a value and returns the same value, so configuration can chain inside
 * expressions.
 */
namespace Cabine.App;

/// <summary>Extensão de conveniência (<c>.Also(x =&gt; ...)</c>).</summary>
internal static class ExtensoesWpf
{
    /// <summary>Configura um objeto recém-criado em uma expressão só.</summary>
    public static T Also<T>(this T valor, Action<T> acao)
    {
        acao(valor);
        return valor;
    }
}
