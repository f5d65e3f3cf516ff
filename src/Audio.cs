namespace PacienciaAcessivel;
// PLACEHOLDER - replaced by the Audio helper
public sealed class Audio : IDisposable
{
    public bool Enabled { get; set; }
    public void Play(Cue cue) { }
    public void Stop() { }
    public void Dispose() { }
}
