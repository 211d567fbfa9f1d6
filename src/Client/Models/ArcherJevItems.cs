/*
 * Computes Archer image indices from gender, shape and hair type with fixed arithmetic.
 */
using Library;

namespace Client.Models;

// Paper-doll image indices for the Archer class (placeholder art: indices only).
public static class ArcherJevItems
{
    public static int GetPaperDollHeadImage(MirGender gender) => gender == MirGender.Male ? 1200 : 1201;
    public static int GetNakedPaperDollImage(MirGender gender) => gender == MirGender.Male ? 1210 : 1211;
    /// <summary>
    /// Two images per shape, offset by gender's numeric value; shape 3 with gender value 1 gives
    /// 1300+6+1 = 1307. A shape of 0 or less gives -1 and false.
    /// </summary>
    public static bool TryGetArmourItemImage(int shape, MirGender gender, out int image) { image = shape > 0 ? 1300 + shape * 2 + (int)gender : -1; return shape > 0; }
    public static bool TryGetBowItemImage(int shape, out int image) { image = shape > 0 ? 1400 + shape : -1; return shape > 0; }
    /// <summary>
    /// Hair types start at 1, so type 1 maps to the gender's base index; 0 or less gives -1.
    /// </summary>
    public static int GetPaperDollHairImage(MirGender gender, int hairType) => hairType <= 0 ? -1 : (gender == MirGender.Male ? 60 : 80) + hairType - 1;
}
