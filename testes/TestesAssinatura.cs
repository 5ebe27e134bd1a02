/*
 * Builds a throwaway certificate store and checks XML signing through the COM interface.
 * RepositorioTeste is created once for the test class, as an xunit class fixture. It points
 * XDG_CONFIG_HOME at a new temp folder, then uses openssl and certmgr to fill the CurrentUser "MY"
 * store with a certificate that lacks the digital signature usage and one that has it, with its
 * private key. Each test answers the console certificate picker through Console.SetIn, then parses
 * the returned XML and verifies it with SignedXml against the fixture's certificate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using NFSePBHInterop;
using Xunit;

namespace Testes
{
    /// <summary>
    /// Cria, uma vez, um repositório de certificados só dos testes (XDG_CONFIG_HOME temporário):
    /// um certificado de assinatura com a chave privada e outro sem o uso de assinatura digital.
    /// </summary>
    public class RepositorioTeste
    {
        public X509Certificate2 Certificado;

        public RepositorioTeste()
        {
            string pasta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(pasta);
            // This must be set before any X509Store is opened, so that every store the tests and
            // the signer touch lives under this folder and not in the user's real store.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", pasta);

            // Only keyEncipherment is allowed, and only the certificate is added, never its key.
            // The picker test expects this certificate to be left out of the list.
            Executar(pasta, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k2.pem -out c2.pem -days 3 -subj \"/CN=Sem Assinatura\" -addext keyUsage=keyEncipherment");
            Adicionar(new X509Certificate2(Path.Combine(pasta, "c2.pem")));

            //O Mono não lê de volta a chave privada quando um dos números dela tem um byte a menos
            //(zero à esquerda), o que acontece com algumas chaves: então fazemos outra.
            for (int tentativa = 1; !ChavePrivadaLida(); tentativa++)
            {
                // ChavePrivadaLida is false while Certificado is null, so the loop runs at least
                // once. It throws only after five generated keys have all failed to load.
                if (tentativa > 5)
                    throw new Exception("O Mono não leu a chave privada do certificado de teste.");
                Executar(pasta, "openssl", "req -x509 -newkey rsa:2048 -nodes -keyout k.pem -out c.pem -days 3 -subj \"/CN=Empresa Teste\" -addext keyUsage=digitalSignature");
                // The password given to pkcs12 must match the -p argument that certmgr uses to
                // import the key.
                Executar(pasta, "openssl", "pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey k.pem -in c.pem -out c.pfx -passout pass:SENHA");
                Executar(pasta, "certmgr", "-importKey -c -p SENHA My c.pfx");
                // This certificate comes from the PEM file and carries no private key. It is used
                // for its thumbprint and to verify signatures.
                Certificado = new X509Certificate2(Path.Combine(pasta, "c.pem"));
                Adicionar(Certificado);
            }
        }

        /// <summary>
        /// Finds the store copy by thumbprint. A copy without a private key is removed, so a failed
        /// attempt doesn't leave a keyless signing certificate behind for the next round.
        /// </summary>
        private bool ChavePrivadaLida()
        {
            if (Certificado == null)
                return false;
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            X509Certificate2 lido = store.Certificates.Find(X509FindType.FindByThumbprint, Certificado.Thumbprint, false)[0];
            if (!lido.HasPrivateKey)
                store.Remove(lido);
            store.Close();
            return lido.HasPrivateKey;
        }

        private static void Adicionar(X509Certificate2 certificado)
        {
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(certificado);
            store.Close();
        }

        /// <summary>
        /// The working directory is the temp folder, so the relative file names in the openssl and
        /// certmgr arguments resolve there. A nonzero exit code throws with the full command.
        /// </summary>
        private static void Executar(string pasta, string programa, string argumentos)
        {
            ProcessStartInfo info = new ProcessStartInfo(programa, argumentos);
            info.WorkingDirectory = pasta;
            info.UseShellExecute = false;
            using (Process processo = Process.Start(info))
            {
                processo.WaitForExit();
                if (processo.ExitCode != 0)
                    throw new Exception("Falhou: " + programa + " " + argumentos);
            }
        }
    }

    /// <summary>
    /// O seletor (stubs/) é respondido pelo Console.In. Numa só classe, os testes não correm em
    /// paralelo sobre o console e o repositório.
    /// </summary>
    public class TestesAssinatura : IClassFixture<RepositorioTeste>
    {
        private readonly X509Certificate2 certificado;

        public TestesAssinatura(RepositorioTeste repositorio)
        {
            certificado = repositorio.Certificado;
        }

        /// <summary>
        /// The true argument checks only the signature against the given certificate and skips
        /// chain validation, which a self-signed test certificate would not pass.
        /// </summary>
        private bool Confere(XmlDocument doc, XmlElement assinatura)
        {
            SignedXml signedXml = new SignedXml(doc);
            signedXml.LoadXml(assinatura);
            return signedXml.CheckSignature(certificado, true);
        }

        /// <summary>
        /// Reads the URI of the first Reference in the signature: "" for the whole document, "#id"
        /// for a single element.
        /// </summary>
        private static string Uri(XmlElement assinatura)
        {
            return ((XmlElement)assinatura.GetElementsByTagName("Reference")[0]).GetAttribute("URI");
        }

        [Fact]
        public void AssinarXMLAssinaODocumentoInteiroOuDevolveOErroDoXml()
        {
            INFSeUtilPBH nfse = new NFSeUtilPBH();
            // The picker lists certificates numbered from 1, and only the signing certificate is
            // expected in that list, so "1" selects it.
            Console.SetIn(new StringReader("1\n"));
            Retorno codigo;
            string xml = nfse.AssinarXML("<Lote><Rps Id=\"r1\">1</Rps></Lote>", out codigo);

            Assert.Equal(Retorno.Sucesso, codigo);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlElement assinatura = (XmlElement)doc.DocumentElement.LastChild;
            Assert.Equal("Signature", assinatura.LocalName);
            Assert.Equal(SignedXml.XmlDsigNamespaceUrl, assinatura.NamespaceURI);
            // An empty URI means the signature covers the whole document it is placed in.
            Assert.Equal("", Uri(assinatura));
            Assert.True(Confere(doc, assinatura));

            string malformado = "<Lote><Rps>";
            string erro = nfse.AssinarXML(malformado, out codigo);
            Assert.Equal(Retorno.Falha, codigo);
            // The error text is expected to begin with the message that XmlDocument itself gives
            // for the same malformed input.
            Assert.StartsWith(Assert.Throws<XmlException>(() => new XmlDocument().LoadXml(malformado)).Message, erro);
        }

        [Fact]
        public void AssinarTagAssinaCadaElementoDaTag()
        {
            INFSeUtilPBH nfse = new NFSeUtilPBH();
            Console.SetIn(new StringReader("1\n"));
            Retorno codigo;
            // The second InfRps uses a lowercase id attribute. The test expects it to be signed
            // just like Id.
            string xml = nfse.AssinarTag("<Lote><Rps><InfRps Id=\"r1\">1</InfRps></Rps><Rps><InfRps id=\"r2\">2</InfRps></Rps></Lote>", "InfRps", out codigo);

            Assert.Equal(Retorno.Sucesso, codigo);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNodeList rps = doc.GetElementsByTagName("Rps");
            string[] ids = { "r1", "r2" };
            for (int i = 0; i < ids.Length; i++)
            {
                XmlElement assinatura = (XmlElement)rps[i].LastChild;
                Assert.Equal(SignedXml.XmlDsigNamespaceUrl, assinatura.NamespaceURI);
                // Each signature is expected as the last child of the Rps that holds the signed
                // InfRps, with its own Id built as "Ass_" plus the element's id.
                Assert.Equal("Ass_" + ids[i], assinatura.GetAttribute("Id"));
                Assert.Equal("#" + ids[i], Uri(assinatura));
                Assert.True(Confere(doc, assinatura));
            }
        }

        [Fact]
        public void CertificadoEscolhidoNaPrimeiraAssinaturaEntreOsDeAssinaturaDigital()
        {
            INFSeUtilPBH nfse = new NFSeUtilPBH();
            // Two answers are queued, but only the first should be read if the choice is kept for
            // later calls.
            StringReader respostas = new StringReader("1\n1\n");
            StringWriter lista = new StringWriter();
            TextWriter erro = Console.Error;
            Console.SetIn(respostas);
            // The picker writes its list to Console.Error, so capturing it shows which
            // certificates were offered.
            Console.SetError(lista);
            Retorno codigo;
            nfse.AssinarXML("<Lote/>", out codigo);
            nfse.AssinarXML("<Lote/>", out codigo);
            //Devolve o Error, para que o que o Mono ou o xunit escrevam depois não se perca.
            Console.SetError(erro);

            Assert.Equal(Retorno.Sucesso, codigo);
            //A segunda resposta não foi lida: a escolha da primeira chamada valeu para a segunda.
            Assert.Equal("1", respostas.ReadLine());
            Assert.Contains("CN=Empresa Teste", lista.ToString());
            Assert.DoesNotContain("CN=Sem Assinatura", lista.ToString());

            // An empty line cancels the picker. A new instance has no stored choice, so it asks
            // again and must fail.
            Console.SetIn(new StringReader("\n"));
            Exception ex = Assert.Throws<Exception>(() => new NFSeUtilPBH().AssinarXML("<Lote/>", out codigo));
            Assert.Contains("Nenhum certificado selecionado", ex.Message);
        }

        [Fact]
        public void DisposeFazPedirOCertificadoDeNovo()
        {
            // Uses the concrete class, because the test calls Assinar and Dispose on it directly.
            NFSePBHUtil.NFSeUtilPBH assinador = new NFSePBHUtil.NFSeUtilPBH();
            StringReader respostas = new StringReader("1\n1\n");
            Console.SetIn(respostas);
            NFSePBHUtil.NFSeUtilPBH.Retorno codigo;
            assinador.Assinar("<Lote/>", out codigo);
            assinador.Dispose();
            assinador.Assinar("<Lote/>", out codigo);

            Assert.Equal(NFSePBHUtil.NFSeUtilPBH.Retorno.Sucesso, codigo);
            // Peek returns -1 only when both answers were read, which shows that Dispose made the
            // second call ask again.
            Assert.Equal(-1, respostas.Peek());
        }
    }
}
