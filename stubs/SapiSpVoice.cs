// PLACEHOLDER - replaced by the speech helper
namespace PacienciaAcessivel.Stubs;
public sealed class SapiSpVoice { }
