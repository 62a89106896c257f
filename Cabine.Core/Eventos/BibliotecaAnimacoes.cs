/* esqueleto */
namespace Cabine.Core.Eventos;

public static class BibliotecaAnimacoes { }
