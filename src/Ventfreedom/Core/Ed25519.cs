/*
 * Verifies Ed25519 signatures with BigInteger arithmetic modulo 2^255−19. Verify decodes the
 * public key A and the signature's point R through Decompress and RecoverX. It hashes R, A and the
 * message with SHA-512 into a scalar k reduced mod L, then checks that s·G equals R + k·A, using
 * Add and Mul in extended coordinates. FromHex is a separate helper that turns hex text into
 * bytes.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Ventfreedom.Core
{
    /// <summary>
    /// Verificador Ed25519 puro (PureEdDSA, RFC 8032) — só verifica
    /// assinaturas, que é tudo o que o app precisa.
    /// </summary>
    public static class Ed25519
    {
        private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        private static readonly BigInteger L =
            BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        private static readonly BigInteger D = Mod(-121665 * Inv(121666));
        private static readonly BigInteger SqrtM1 = BigInteger.ModPow(2, (P - 1) / 4, P);

        // Ponto em coordenadas estendidas (X:Y:Z:T).
        private struct Point
        {
            public BigInteger X, Y, Z, T;
            public Point(BigInteger x, BigInteger y, BigInteger z, BigInteger t)
            { X = x; Y = y; Z = z; T = t; }
        }

        private static readonly Point G;

        /// <summary>
        /// Static field initializers run first in textual order, so P and D already hold values
        /// when G is rebuilt here from y = 4/5 with an even x.
        /// </summary>
        static Ed25519()
        {
            BigInteger gy = Mod(4 * Inv(5));
            BigInteger gx = RecoverX(gy, 0) ?? BigInteger.Zero;
            G = new Point(gx, gy, BigInteger.One, Mod(gx * gy));
        }

        private static BigInteger Mod(BigInteger a)
        {
            var r = BigInteger.Remainder(a, P);
            // BigInteger.Remainder keeps the dividend's sign, so a negative remainder is shifted
            // up into [0, P).
            return r.Sign < 0 ? r + P : r;
        }

        private static BigInteger Inv(BigInteger x)
            => BigInteger.ModPow(Mod(x), P - 2, P);

        private static BigInteger? RecoverX(BigInteger y, int sign)
        {
            if (y >= P) return null;
            // Solves the curve equation −x²+y² = 1+d·x²·y² for x², giving (y²−1)/(d·y²+1).
            var xx = Mod((y * y - 1) * Inv(D * y * y + 1));
            if (xx.IsZero)
                return sign == 0 ? BigInteger.Zero : (BigInteger?)null;

            // Since P ≡ 5 mod 8, this power gives a root of xx or of −xx; the second case is
            // corrected by multiplying by √−1, and if neither squares back to xx, no point exists.
            var x = BigInteger.ModPow(xx, (P + 3) / 8, P);
            if (!Mod(x * x - xx).IsZero) x = Mod(x * SqrtM1);
            if (!Mod(x * x - xx).IsZero) return null;

            // Picks the root whose low bit matches the encoded sign; P−x flips parity because P is
            // odd.
            if ((int)(x & 1) != sign)
                x = P - x;
            return x;
        }

        // Soma em coordenadas estendidas (a=-1, k=2d).
        private static Point Add(Point p, Point q)
        {
            var a = Mod((p.Y - p.X) * (q.Y - q.X));
            var b = Mod((p.Y + p.X) * (q.Y + q.X));
            var c = Mod(2 * p.T * q.T * D);
            var k = Mod(2 * p.Z * q.Z);
            var dd = b - a;
            var e = k - c;
            var f = k + c;
            var h = b + a;
            return new Point(Mod(dd * e), Mod(f * h), Mod(e * f), Mod(dd * h));
        }

        private static Point Mul(BigInteger s, Point p)
        {
            // Starts from the identity (0,1,1,0) and does double-and-add over the bits of s from
            // lowest to highest, so s = 0 returns the identity.
            var r = new Point(0, 1, 1, 0);
            while (s.Sign > 0)
            {
                if (!(s & 1).IsZero) r = Add(r, p);
                p = Add(p, p);
                s >>= 1;
            }
            return r;
        }

        private static bool Equal(Point p, Point q)
            => Mod(p.X * q.Z - q.X * p.Z).IsZero
            && Mod(p.Y * q.Z - q.Y * p.Z).IsZero;

        private static BigInteger FromLE(byte[] bytes, int offset, int count)
        {
            var slice = new byte[count + 1]; // +1 = ao menos um byte zero no topo, nunca negativo
            Array.Copy(bytes, offset, slice, 0, count);
            return new BigInteger(slice);
        }

        private static Point? Decompress(byte[] bytes, int offset)
        {
            var y = FromLE(bytes, offset, 32);
            // Bit 255 of the little-endian encoding carries the sign of x and is cleared before y
            // is used.
            int sign = (int)(y >> 255);
            y &= (BigInteger.One << 255) - 1;
            var x = RecoverX(y, sign);
            if (x == null) return null;
            return new Point(x.Value, y, BigInteger.One, Mod(x.Value * y));
        }

        public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
        {
            try
            {
                if (publicKey == null || signature == null
                    || publicKey.Length != 32 || signature.Length != 64)
                    return false;

                Point? A = Decompress(publicKey, 0);
                Point? R = Decompress(signature, 0);
                if (A == null || R == null) return false;

                var s = FromLE(signature, 32, 32);
                // Rejects an s that is not below the group order L.
                if (s >= L) return false;

                var both = new byte[64 + message.Length];
                Array.Copy(signature, 0, both, 0, 32);
                Array.Copy(publicKey, 0, both, 32, 32);
                Array.Copy(message, 0, both, 64, message.Length);

                byte[] hash;
                using (var sha = SHA512.Create()) hash = sha.ComputeHash(both);
                // The 64-byte digest is read little-endian and reduced mod L.
                var k = BigInteger.Remainder(FromLE(hash, 0, 64), L);

                var sb = Mul(s, G);
                var rka = Add(R.Value, Mul(k, A.Value));
                return Equal(sb, rka);
            }
            catch
            {
                // Any exception, including a null message reaching message.Length, is reported as
                // a failed verification.
                return false;
            }
        }

        public static byte[] FromHex(string hex)
        {
            // An odd-length string drops its last character.
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }
    }
}
