/*
 * Signs XML with an X509 certificate using XML-DSig enveloped signatures, taking and returning the
 * XML as text. Each public overload parses the string into an XmlDocument, passes it to the
 * private overload of the same name that changes the document in place, and returns OuterXml. One
 * path signs the whole document and appends the Signature to the root element. The other signs
 * every element with a given tag name and adds a Signature next to each one under the same parent.
 */
using System;
using System.Xml;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;


namespace NFSePBHUtil
{
    public static class AssinaturaXML
    {
        public static string Assinar(string XML, X509Certificate2 Certificado)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(XML);
            Assinar(doc, Certificado);
            return doc.OuterXml;
        }

        public static string Assinar(string XML, X509Certificate2 certificado, string tag)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(XML);
            Assinar(doc, certificado, tag);
            return doc.OuterXml;
        }

        private static void Assinar(XmlDocument Doc, X509Certificate2 Certificado)
        {
            //Instânciamos a classe com o documento a ser assinado
            RSACryptoServiceProvider Key;
            SignedXml signedXml;
            KeyInfo KeyInfo = new KeyInfo();

            //Atribuímos a chave privada ao objeto que assinará o documento.
            Key = (RSACryptoServiceProvider)Certificado.PrivateKey;

            // KeyInfo carries the certificate itself, so a verifier can take the public key from
            // the Signature element.
            KeyInfo.AddClause(new KeyInfoX509Data(Certificado));
            signedXml = new SignedXml(Doc);
            signedXml.SigningKey = Key;
            signedXml.KeyInfo = KeyInfo;

            //Criamos a referência a ser assinada
            Reference reference = new Reference();
            // An empty URI makes the reference cover the whole document rather than a single
            // element selected by Id.
            reference.Uri = string.Empty;

            //Adicionamos a transformação do tipo envelopada, pois a tag de assinatura
            //estará dentro do mesmo XML a ser assinado.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            // The argument false selects canonical XML without comments, so comments in the
            // document do not enter the digest.
            reference.AddTransform(new XmlDsigC14NTransform(false));
            //Adicionamos a referência no documento da assinatura
            signedXml.AddReference(reference);

            //Processa a geração da assinatura.
            signedXml.ComputeSignature();

            //Pegamos o nó da assinatura.
            XmlElement xmlSignature = signedXml.GetXml();
            //Por fim, adicionamos o nó de assinatura no nosso documento que ainda
            //não estava assinado.
            Doc.DocumentElement.AppendChild(Doc.ImportNode(xmlSignature, true));
        }

        private static void Assinar(XmlDocument Doc, X509Certificate2 certificado, string TagAssinar)
        {
            // Every element with this tag name anywhere in the document is signed separately, each
            // getting its own Signature element.
            XmlNodeList _arrayDocXml = Doc.GetElementsByTagName(TagAssinar);

            foreach (XmlElement docXml in _arrayDocXml)
            {
                string id = "";
                // Only these four spellings of the id attribute are checked, in this order, and
                // the first one present wins; if none is present, id stays empty.
                if (docXml.HasAttribute("id"))
                    id = docXml.Attributes.GetNamedItem("id").Value;
                else if (docXml.HasAttribute("Id"))
                    id = docXml.Attributes.GetNamedItem("Id").Value;
                else if (docXml.HasAttribute("ID"))
                    id = docXml.Attributes.GetNamedItem("ID").Value;
                else if (docXml.HasAttribute("iD"))
                    id = docXml.Attributes.GetNamedItem("iD").Value;

                SignedXml signedXml = new SignedXml(docXml);

                signedXml.SigningKey = certificado.PrivateKey;

                Reference reference;

                // With an id, the reference points at that element, so id "R1" gives URI "#R1";
                // without one, an empty URI is used.
                if (id != "")
                    reference = new Reference("#" + id);
                else
                    reference = new Reference("");
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                
                signedXml.AddReference(reference);

                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(certificado));
                signedXml.KeyInfo = keyInfo;

                signedXml.ComputeSignature();

                // The Signature element is built by hand instead of taken from signedXml.GetXml(),
                // so that an Id attribute can be added to it.
                XmlElement signature = Doc.CreateElement("Signature", "http://www.w3.org/2000/09/xmldsig#");

                if (id != "")
                {
                    XmlAttribute attrId = Doc.CreateAttribute("Id");
                    // Colons are replaced, so an id of "a:1" gives the Signature the Id "Ass_a_1".
                    attrId.Value = "Ass_" + id.Replace(":", "_");
                    signature.Attributes.InsertAfter(attrId, signature.GetAttributeNode("xmlns"));
                }

                XmlElement eleSignedInfo = signedXml.SignedInfo.GetXml();
                XmlElement eleKeyInfo = signedXml.KeyInfo.GetXml();
                XmlElement eleSignatureValue = Doc.CreateElement("SignatureValue", signature.NamespaceURI);

                string signatureValue = Convert.ToBase64String(signedXml.Signature.SignatureValue);
                XmlText data = Doc.CreateTextNode(signatureValue);
                eleSignatureValue.AppendChild(data);

                // Children are added in the order SignedInfo, SignatureValue, KeyInfo, which is
                // the order the XML Signature schema expects.
                signature.AppendChild(Doc.ImportNode(eleSignedInfo, true));
                signature.AppendChild(eleSignatureValue);
                signature.AppendChild(Doc.ImportNode(eleKeyInfo, true));

                // The Signature becomes the last child of the signed element's parent, so it sits
                // beside the signed element rather than inside it.
                docXml.ParentNode.AppendChild(signature);
            }
        }
    }
}
