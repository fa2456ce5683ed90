using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace Solriria.Core;

/// Ed25519 verification, RFC 8032, for deciding whether a pasted key is the one
/// the app shipped with.
///
/// The integer routines follow the RFC's reference implementation
/// (<https://www.rfc-editor.org/rfc/rfc8032.html#section-6>), kept in the same
/// shape so it can be checked against it line by line.
///
/// `BigInteger` arithmetic is not constant-time. That is acceptable only
/// because nothing here signs: verifying a 64-byte signature that was typed in
/// is the whole of what happens, and no secret passes through this code.
public static class Ed25519
{
    /// <summary>
    /// The field prime 2^255 - 19.
    /// </summary>
    private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
    /// <summary>
    /// Order of the base point's group; s must be below it and h is reduced by it.
    /// </summary>
    private static readonly BigInteger L = BigInteger.Pow(2, 252)
        + BigInteger.Parse("27742317777372353535851937790883648493");
    /// <summary>
    /// Static fields initialise in textual order: P has to come before D and SqrtM1, and those
    /// before G, which uses them through RecoverX.
    /// </summary>
    private static readonly BigInteger D = Mod(-121665 * Inv(121666));
    /// <summary>
    /// A square root of -1 mod P, used when the first root candidate squares to -xx instead of xx.
    /// </summary>
    private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);

    // ---------------------------------------------------------------------
    // The RFC's reference code, with Python's `%` made explicit. Python's
    // remainder has the sign of the divisor — that is what `Mod` is for.
    // ---------------------------------------------------------------------
    private static BigInteger Mod(BigInteger a)
    {
        // C# keeps the sign of the dividend, so a negative remainder is lifted into 0..P-1.
        BigInteger r = a % P;
        return r.Sign < 0 ? r + P : r;
    }

    /// <summary>
    /// Fermat inverse a^(P-2); Inv(0) gives 0 rather than an error.
    /// </summary>
    private static BigInteger Inv(BigInteger a) => BigInteger.ModPow(Mod(a), P - 2, P);

    /// `x[0]` least significant, as RFC 8032 writes a field element.
    private static BigInteger Le(ReadOnlySpan<byte> b)
    {
        // Unsigned, little-endian. `new BigInteger(byte[])` would read the high
        // bit of the last byte as a sign, which is wrong for every encoding
        // with its top bit set.
        return new BigInteger(b, isUnsigned: true, isBigEndian: false);
    }

    /// <summary>
    /// Extended coordinates: x = X/Z, y = Y/Z, T = X*Y/Z.
    /// </summary>
    private readonly record struct Pt(BigInteger X, BigInteger Y, BigInteger Z, BigInteger T);

    private static readonly Pt G = MakeG();

    /// <summary>
    /// The base point is the one with y = 4/5 and even x.
    /// </summary>
    private static Pt MakeG()
    {
        BigInteger y = Mod(4 * Inv(5));
        BigInteger x = RecoverX(y, 0) ?? throw new InvalidOperationException("Ed25519 base point");
        return new Pt(x, y, 1, Mod(x * y));
    }

    /// <summary>
    /// Also correct when p and q are the same point, which Mul relies on for doubling. e, f, h and
    /// i may be negative until the final Mod.
    /// </summary>
    private static Pt Add(Pt p, Pt q)
    {
        BigInteger a = Mod((p.Y - p.X) * (q.Y - q.X));
        BigInteger b = Mod((p.Y + p.X) * (q.Y + q.X));
        BigInteger c = Mod(2 * p.T * q.T * D);
        BigInteger dd = Mod(2 * p.Z * q.Z);
        BigInteger e = b - a, f = dd - c, h = dd + c, i = b + a;
        return new Pt(Mod(e * f), Mod(h * i), Mod(f * h), Mod(e * i));
    }

    /// <summary>
    /// Double-and-add from the low bit, starting at the identity (0, 1, 1, 0): s = 5 (binary 101)
    /// adds p and 4p. The running time follows the bits of s, which are public here.
    /// </summary>
    private static Pt Mul(BigInteger s, Pt p)
    {
        Pt q = new(0, 1, 1, 0);
        for (; s > 0; s >>= 1)
        {
            if (!s.IsEven)
            {
                q = Add(q, p);
            }
            p = Add(p, p);
        }
        return q;
    }

    /// <summary>
    /// Cross-multiplied so that the same point with different Z compares equal.
    /// </summary>
    private static bool Same(Pt p, Pt q)
        => Mod(p.X * q.Z - q.X * p.Z).IsZero && Mod(p.Y * q.Z - q.Y * p.Z).IsZero;

    /// <summary>
    /// null when y is not below P, when x^2 has no root, or when x is 0 but sign asks for odd.
    /// </summary>
    private static BigInteger? RecoverX(BigInteger y, int sign)
    {
        if (y >= P)
        {
            return null;
        }
        BigInteger xx = Mod((y * y - 1) * Inv(D * y * y + 1));
        if (xx.IsZero)
        {
            return sign == 0 ? BigInteger.Zero : null;
        }
        // Candidate root via exponent (P+3)/8, which works because P is 5 mod 8.
        BigInteger x = BigInteger.ModPow(xx, (P + 3) / 8, P);
        if (!Mod(x * x - xx).IsZero)
        {
            x = Mod(x * SqrtM1);
        }
        if (!Mod(x * x - xx).IsZero)
        {
            return null;
        }
        // Picks whichever of x and P - x has the low bit sign asks for.
        if ((int) (x & 1) != sign)
        {
            x = P - x;
        }
        return x;
    }

    private static Pt? Decompress(ReadOnlySpan<byte> s)
    {
        if (s.Length != 32)
        {
            return null;
        }
        BigInteger y = Le(s);
        // Bit 255 carries the parity of x; the low 255 bits are y.
        int sign = (int) (y >> 255);
        y &= (BigInteger.One << 255) - 1;
        if (RecoverX(y, sign) is not { } x)
        {
            return null;
        }
        return new Pt(x, y, 1, Mod(x * y));
    }

    /// `false`, never an exception, for anything that is not a valid signature
    /// by the holder of the shipped key. A pasted key is attacker-controlled
    /// input; a bad one has to read exactly like an absent one.
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Length checks come first so the 32-byte slices below cannot throw.
        if (publicKey.Length != 32 || signature.Length != 64)
        {
            return false;
        }
        if (Decompress(publicKey) is not { } A)
        {
            return false;
        }
        if (Decompress(signature.AsSpan(0, 32)) is not { } R)
        {
            return false;
        }

        // s has to be reduced. Without this a valid signature is not the only
        // one: s and s + L then check against the same public key.
        BigInteger s = Le(signature.AsSpan(32, 32));
        if (s >= L)
        {
            return false;
        }

        // h = SHA-512(R bytes || A bytes || message) mod L, hashing the encodings exactly as
        // received.
        BigInteger h = Le(SHA512.HashData(signature.AsSpan(0, 32).ToArray()
            .Concat(publicKey).Concat(message).ToArray())) % L;

        // Cofactorless: [s]B = R + [h]A.
        Pt sB = Mul(s, G);
        Pt hA = Mul(h, A);
        return Same(sB, Add(R, hA));
    }
}
