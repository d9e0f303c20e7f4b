using System;
using UnityEngine;

/// <summary> Low-precision sun and moon positions and the rotations that carry the sky
/// into engine coordinates. </summary>
public static class Astronomy {
	const double Deg = Math.PI / 180.0;

	/// <summary> Days since the J2000.0 epoch, the day count every series below runs on. </summary>
	public static double DaysSinceJ2000(DateTime utc) {
		// DateTime subtraction does not convert Kind, so the argument must already be UTC. The
		// epoch instant gives 0.
		return (utc - new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc)).TotalDays;
	}

	/// <summary> Mean obliquity of the ecliptic in degrees, linear fit. </summary>
	public static double ObliquityDeg(double d) {
		// Falls about 0.0146 deg per century: d = 36525 gives 23.4244.
		return 23.439 - 0.0000004 * d;
	}

	/// <summary> Sun's mean longitude, deg, wrapped to [0, 360). </summary>
	public static double SunMeanLongitudeDeg(double d) {
		// At d = 0 this gives 280.46.
		return Wrap360(280.46 + 0.9856474 * d);
	}

	/// <summary> Geocentric sun, equatorial, coarse to ~0.1 deg. </summary>
	public static Vector3d SunEquatorial(double d) {
		double M = (357.528 + 0.9856003 * d) * Deg;
		// The sun's ecliptic latitude is taken as 0. The result is a unit vector.
		return EclipticToEquatorial(
			(SunMeanLongitudeDeg(d) + 1.915 * Math.Sin(M) + 0.020 * Math.Sin(2 * M)) * Deg,
			0,
			ObliquityDeg(d) * Deg);
	}

	/// <summary> Geocentric moon, equatorial, principal terms only (~1 deg). </summary>
	public static Vector3d MoonEquatorial(double d) {
		double l = (218.316 + 13.176396 * d) * Deg;
		double m = (134.963 + 13.064993 * d) * Deg;
		double f = (93.272 + 13.229350 * d) * Deg;

		double lambda = l + 6.289 * Deg * Math.Sin(m);
		double beta = 5.128 * Deg * Math.Sin(f);
		double eps = ObliquityDeg(d) * Deg;
		return EclipticToEquatorial(lambda, beta, eps);
	}

	/// <summary> Local sidereal time, deg: the sun's mean longitude plus 15 deg per UT hour
	/// from noon, plus the site longitude. </summary>
	public static double LocalSiderealDeg(double sunMeanLongitudeDeg, double utHours, double longitudeDeg) {
		// At 12:00 UT and longitude 0 this equals the sun's mean longitude. Longitude is added, so
		// east is positive.
		return Wrap360(sunMeanLongitudeDeg + 15.0 * (utHours - 12.0) + longitudeDeg);
	}

	/// <summary> Equatorial-to-world rotation for a local sidereal time and site latitude. </summary>
	public static Matrix4x4 EquatorialToWorld(double lstDeg, double latitudeDeg) {
		double a = Math.Sin(lstDeg * Deg), b = Math.Cos(lstDeg * Deg);
		double sl = Math.Sin(latitudeDeg * Deg), cl = Math.Cos(latitudeDeg * Deg);

		// The rows are the east, zenith and north unit vectors in equatorial axes, giving world x
		// east, y up and z north. The matrix is orthonormal, so its transpose inverts it.
		Matrix4x4 m = Matrix4x4.identity;
		m.SetRow(0, new Vector4((float)-a, (float)b, 0, 0));
		m.SetRow(1, new Vector4((float)(cl * b), (float)(cl * a), (float)sl, 0));
		m.SetRow(2, new Vector4((float)(-sl * b), (float)(-sl * a), (float)cl, 0));
		return m;
	}

	// Equatorial-to-galactic rows, J2000; transpose for galactic to equatorial.
	static readonly double[,] EqToGal = {
		{ -0.0548755604, -0.8734370902, -0.4838350155 },
		{ +0.4941094279, -0.4448296300, +0.7469822445 },
		{ -0.8676661490, -0.1980763734, +0.4559837762 },
	};

	public static Matrix4x4 GalacticToEquatorial() {
		Matrix4x4 m = Matrix4x4.identity;
		// Indexing [c, r] transposes the table. Since the table is orthonormal, this is its
		// inverse.
		for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++) m[r, c] = (float)EqToGal[c, r];
		return m;
	}

	/// <summary> Panorama axes to galactic: Y and Z swapped, then the optional yaw offset. </summary>
	public static Matrix4x4 PanoramaToGalactic(float yawOffsetDeg) {
		Matrix4x4 basis = Matrix4x4.identity;
		basis.SetRow(0, new Vector4(1, 0, 0, 0));
		basis.SetRow(1, new Vector4(0, 0, 1, 0));
		basis.SetRow(2, new Vector4(0, 1, 0, 0));
		// Applied right to left: first the yaw about the panorama's up axis, then the Y/Z swap.
		return basis * Matrix4x4.Rotate(Quaternion.Euler(0, yawOffsetDeg, 0));
	}

	/// <summary> Transform and renormalise: rotations preserve the unit length, the
	/// renormalisation only sheds the doubles-to-floats drift. </summary>
	public static Vector3 Transform(Matrix4x4 m, Vector3d v) {
		// MultiplyVector ignores translation.
		return m.MultiplyVector(new Vector3((float)v.x, (float)v.y, (float)v.z)).normalized;
	}

	static Vector3d EclipticToEquatorial(double lambda, double beta, double eps) {
		double cb = Math.Cos(beta);
		double x = cb * Math.Cos(lambda);
		double y = cb * Math.Sin(lambda);
		double z = Math.Sin(beta);
		// A rotation about the x axis by the obliquity.
		return new Vector3d(x, y * Math.Cos(eps) - z * Math.Sin(eps), y * Math.Sin(eps) + z * Math.Cos(eps));
	}

	public static Vector3 Galactic(double lDeg, double bDeg) {
		double l = lDeg * Deg, b = bDeg * Deg;
		return new Vector3((float)(Math.Cos(b) * Math.Cos(l)), (float)(Math.Cos(b) * Math.Sin(l)), (float)Math.Sin(b));
	}

	static double Wrap360(double a) {
		a %= 360;
		// C# % keeps the dividend's sign: -30 stays -30, then becomes 330.
		return a < 0 ? a + 360 : a;
	}

	public struct Vector3d {
		public double x, y, z;

		public Vector3d(double x, double y, double z) {
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}
}
