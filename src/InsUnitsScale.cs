/*
 * Converts a length from one unit code to another by looking up each code's size in metres and
 * dividing the source size by the target size.
 */
namespace CadDash;

public static class InsUnitsScale
{
    private static readonly double[] ToMetres = new double[21]
	{
		1.0, 0.0254, 0.3048, 1609.344, 0.001, 0.01, 1.0, 1000.0, 2.54e-08, 2.54e-05,
		0.9144, 1E-10, 1E-09, 1E-06, 0.1, 10.0, 100.0, 1E+09, 1.496E+11, 9.461E+15,
		3.086E+16
	};

    public static double Get(int sourceInsUnits, int targetInsUnits)
    {
        if (sourceInsUnits == targetInsUnits)
        {
            return 1.0;
        }
        if (sourceInsUnits <= 0 || sourceInsUnits >= ToMetres.Length)
        {
            return 1.0;
        }
        if (targetInsUnits <= 0 || targetInsUnits >= ToMetres.Length)
        {
            return 1.0;
        }
        // Example: source 6 (1.0) to target 4 (0.001) gives 1.0 / 0.001 = 1000. Equal codes, or
        // any code outside 1–20, give 1 and leave the size unchanged.
        return ToMetres[sourceInsUnits] / ToMetres[targetInsUnits];
    }
}
