/*
 * Computes a complex DFT in place: the arrays are first reordered by bit-reversed index, and then
 * butterfly passes of doubling length combine the halves.
 */
namespace ObtaRen.Analysis;

/// <summary>
/// Unnormalised radix-2 FFT in double. Input length must be a power of two.
/// </summary>
public static class Fft {
	public static void Forward(double[] re, double[] im) {
		int n = re.Length;
		for (int i = 1, j = 0; i < n; i++) {
			int bit = n >> 1;
			// Increments j as a bit-reversed counter, so each pair is swapped exactly once.
			for (; (j & bit) != 0; bit >>= 1) j ^= bit;
			j ^= bit;
			if (i < j) {
				(re[i], re[j]) = (re[j], re[i]);
				(im[i], im[j]) = (im[j], im[i]);
			}
		}
		for (int len = 2; len <= n; len <<= 1) {
			double ang = -2 * Math.PI / len;
			double wr = Math.Cos(ang), wi = Math.Sin(ang);
			for (int i = 0; i < n; i += len) {
				double cr = 1, ci = 0;
				for (int k = 0; k < len / 2; k++) {
					double ur = re[i + k], ui = im[i + k];
					double vr = re[i + k + len / 2] * cr - im[i + k + len / 2] * ci;
					double vi = re[i + k + len / 2] * ci + im[i + k + len / 2] * cr;
					re[i + k] = ur + vr; im[i + k] = ui + vi;
					re[i + k + len / 2] = ur - vr; im[i + k + len / 2] = ui - vi;
					(cr, ci) = (cr * wr - ci * wi, cr * wi + ci * wr);
				}
			}
		}
	}
}
