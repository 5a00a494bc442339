using System;
using System.Text;
using Microsoft.Win32;
using Ventfreedom.Core;
using Xunit;

namespace Ventfreedom.Tests
{
    public class LicensingTests
    {
        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // A well-formed Windows key whose signature no house key made.
        static string Tampered(string json) =>
            Licensing.Prefix + B64Url(Encoding.UTF8.GetBytes(json)) + "." + B64Url(new byte[64]);

        [Fact]
        public void BadKeysAreRefusedEachWithItsOwnExplanation()
        {
            var keys = new[]
            {
                (Tampered("{\"n\":\"Ana\",\"t\":\"vitalicia\"}"), "Licença inválida. Confira se copiou inteira."),
                ("VENTFREEDOM-MAC-eyJuIjoiQW5hIn0.c2ln", "Esta é a licença do Ventfreedom para Mac. A versão para Windows tem licença própria."),
                ("PCLIMPO-eyJuIjoiQW5hIn0.c2ln", "Esta licença é de outro app. O Ventfreedom para Windows tem licença própria."),
            };
            foreach (var (key, why) in keys)
            {
                Assert.Null(Licensing.Verify(key));
                Assert.Equal(why, Licensing.Explain(key));
            }

            // An old key bound to another computer says which one.
            Assert.Contains("ABCD-EFGH-JKLM-NPQR",
                Licensing.Explain(Tampered("{\"n\":\"Ana\",\"t\":\"vitalicia\",\"m\":\"ABCD-EFGH-JKLM-NPQR\"}")));
        }

        [Fact]
        public void ActivatingABadKeyWritesNothing()
        {
            using (var saved = new SavedValue(@"Software\Ventfreedom", "License"))
            {
                saved.Clear();
                bool changed = false;
                Action seen = () => changed = true;
                Licensing.Changed += seen;
                try
                {
                    Assert.Null(Licensing.Activate(Tampered("{\"n\":\"Ana\",\"t\":\"vitalicia\"}")));
                    Assert.Null(Licensing.Activate("VENTFREEDOM-MAC-eyJuIjoiQW5hIn0.c2ln"));
                }
                finally { Licensing.Changed -= seen; }
                Assert.False(changed);
                Assert.Null(saved.Read());
                Assert.Equal(LicenseState.Free, Licensing.State);
            }
        }

        [Fact]
        public void AcceptsOwnerOnlyByAuthorAndBoundKeysOnlyOnTheirMachine()
        {
            var dono = new License { Name = "Dono", Type = "dono" };
            Assert.True(Licensing.Accepts(dono, true, "ANY"));
            Assert.False(Licensing.Accepts(dono, false, "ANY"));

            var bound = new License { Name = "Ana", Type = "vitalicia", Machine = "abcd-efgh jkmn-pqrs" };
            Assert.True(Licensing.Accepts(bound, false, "ABCDEFGH-JKMNPQRS"));
            Assert.False(Licensing.Accepts(bound, false, "ABCD-EFGH-JKMN-PQRT"));

            Assert.True(Licensing.Accepts(new License { Name = "Ana", Type = "vitalicia" }, false, "ANY"));
        }

        [Fact]
        public void Ed25519VerifiesRfc8032VectorsAndRefusesAFlippedBit()
        {
            var vectors = new[]
            {
                ("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a", "",
                 "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b"),
                ("fc51cd8e6218a1a38da47ed00230f0580816ed13ba3303ac5deb911548908025", "af82",
                 "6291d657deec24024827e69c3abe01a30ce548a284743a445e3680d7db5ac3ac18ff9b538d16f290ae67f760984dc6594a7c15e9716ed28dc027beceea1ec40a"),
            };
            foreach (var (key, message, signature) in vectors)
            {
                byte[] pk = Ed25519.FromHex(key), msg = Ed25519.FromHex(message), sig = Ed25519.FromHex(signature);
                Assert.True(Ed25519.Verify(pk, msg, sig));
                sig[10] ^= 0x01;
                Assert.False(Ed25519.Verify(pk, msg, sig));
            }
        }

        [Fact]
        public void RevokedOnlyWhenTheServerSaysSo()
        {
            Assert.True(Revogacao.Revogada("{\"id\":\"abc\",\"situacao\":\"revogada\"}"));
            Assert.True(Revogacao.Revogada("{ \"situacao\" : \"revogada\" }"));
            Assert.False(Revogacao.Revogada("{\"situacao\":\"ativa\"}"));
            Assert.False(Revogacao.Revogada(""));
            Assert.False(Revogacao.Revogada(null));
        }
    }

    // Keeps an HKCU value as the test found it.
    sealed class SavedValue : IDisposable
    {
        readonly string _path, _name;
        readonly object _value;

        public SavedValue(string path, string name)
        {
            _path = path; _name = name;
            _value = Read();
        }

        public object Read()
        {
            using (var k = Registry.CurrentUser.OpenSubKey(_path)) return k?.GetValue(_name);
        }

        public void Clear()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(_path)) k.DeleteValue(_name, false);
        }

        public void Dispose()
        {
            if (_value == null) Clear();
            else using (var k = Registry.CurrentUser.CreateSubKey(_path)) k.SetValue(_name, _value);
        }
    }
}
