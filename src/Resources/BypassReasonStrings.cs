/*
 * Turns each BypassReason into the Portuguese sentence fragment shown to the user. The texts match
 * the BypassReason constants in Strings word for word, but this method returns its own literals,
 * so editing one copy leaves the other unchanged.
 */
using Tormetec.App.Services.Protection;

namespace Tormetec.App.Resources;

internal static class BypassReasonStrings
{
    /// <summary>
    /// The discard arm catches values outside the seven named members, such as an integer cast to
    /// the enum, and returns the unknown-change text instead of throwing.
    /// </summary>
    public static string Localize(BypassReason reason) => reason switch
    {
        BypassReason.AppForceKilled          => "o Tormetec foi encerrado enquanto a proteção estava ativa.",
        BypassReason.AppDowntimeAfterBoot    => "o Tormetec não estava em execução depois que o computador iniciou.",
        BypassReason.IntegrityViolation      => "os arquivos internos da proteção foram modificados.",
        BypassReason.DnsTampered             => "o Tormetec Turbo foi desativado em pelo menos um adaptador de rede.",
        BypassReason.HostsTampered           => "o bloqueio de domínios no arquivo hosts foi removido ou modificado.",
        BypassReason.AutoStartRemoved        => "a inicialização automática com o Windows foi desabilitada.",
        BypassReason.BrowserDoHEnabled       => "o Tormetec Turbo foi desativado no Chrome, Edge ou Firefox.",
        _                                    => "uma alteração desconhecida na proteção."
    };
}
