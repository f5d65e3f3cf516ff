/*
 * Declares the enumerations for piles, cues, game variants and difficulty levels.
 */
namespace PacienciaAcessivel;

/// <summary>
/// Underlying integer values follow declaration order, so inserting a member shifts the value of
/// every later one.
/// </summary>
public enum Pile
{
    Stock, Waste, T1, T2, T3, T4, T5, T6, T7,
    Foundation1, Foundation2, Foundation3, Foundation4, T8, T9, T10, Cell1, Cell2, Cell3, Cell4, Foundation5, Foundation6, Foundation7, Foundation8,
             P0,  P1,  P2,  P3,  P4,  P5,  P6, P7, P8, P9, P10, P11, P12, P13,
        P14, P15, P16, P17, P18, P19, P20, P21,
    P22, P23, P24, P25, P26, P27, None
}
public enum Cue { Shuffle, Draw, Select, Move, Reveal, Foundation, Invalid, Cancel, Undo, Save, Recover, Delete, Hint, Win }
public enum Variant { Klondike, Spider, FreeCell, Pyramid, TriPeaks, Yukon, Golf }
public enum Level { Aprendiz, Basico, Intermediario, Hard }
