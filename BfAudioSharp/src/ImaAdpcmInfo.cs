namespace BfAudioSharp;

/// <summary>IMA ADPCM channel info. The step table is the standard one (index 0-88), not stored in the file.</summary>
public sealed class ImaAdpcmInfo {
    public short Predictor;
    public short LoopPredictor;
    public byte StepIndex;
    public byte LoopStepIndex;

    /// <summary>
    /// Bytes 3 and 7 are not read.
    /// </summary>
    public static ImaAdpcmInfo Read(NwReader r, int at) => new() {
        Predictor = r.S16(at),
        StepIndex = r.U8(at + 2),
        LoopPredictor = r.S16(at + 4),
        LoopStepIndex = r.U8(at + 6)
    };
}
