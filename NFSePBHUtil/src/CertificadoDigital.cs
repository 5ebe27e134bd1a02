/*
 * Picks a signing certificate from the current user's personal certificate store, keeping only
 * certificates that are valid at the current time and whose key usage includes digital signature.
 * With no name, the user chooses one in the Windows certificate selection dialog; with a name, the
 * first certificate whose subject distinguished name matches is taken. Any failure surfaces as
 * CertificadoDigitalException with the original message, and the store is closed either way.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;


namespace NFSePBHUtil
{
    class CertificadoDigital
    {
        public static X509Certificate2 Selecionar()
        {
            return SelecionarPorNome(string.Empty);
        }

        public static X509Certificate2 SelecionarPorNome(string Nome)
        {
            X509Certificate2 x509Selecionado = new X509Certificate2();
            X509Store x509Store = null;

            try
            {
                //Acessando o repositório do usuário.
                x509Store = new X509Store("MY", StoreLocation.CurrentUser);
                // OpenExistingOnly makes Open fail rather than create the store when it does not
                // exist.
                x509Store.Open(OpenFlags.OpenExistingOnly);
                //Definindo a coleção de certificados que aponta para o conteúdo do repositório
                X509Certificate2Collection x509Collection = x509Store.Certificates;
                //Aplicando o filtro para pegar a lista de certificados válidos por data.
                x509Collection = x509Collection.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                //Selecionando os certificados que tem assinatura digital.
                X509Certificate2Collection x509SelectByKeyUsage = x509Collection.Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, false);

                // An empty name means interactive selection; Selecionar depends on this by passing
                // string.Empty.
                if (Nome == string.Empty)
                {
                    X509Certificate2Collection collection = X509Certificate2UI.SelectFromCollection(x509SelectByKeyUsage, "Certificado(s) Digital(is) disponível(is)", "Selecione o Certificado Digital para uso no aplicativo", X509SelectionFlag.SingleSelection);
                    // An empty result means the user cancelled or no certificate was listed, and
                    // it is reported as an exception rather than as a null certificate.
                    if (collection.Count == 0)
                    {
                        x509Selecionado.Reset();
                        throw new CertificadoDigitalException("Nenhum certificado selecionado");
                    }
                    x509Selecionado = collection[0];
                }
                else
                {
                    //Filtra por Nome
                    X509Certificate2Collection x509SubjectName = x509SelectByKeyUsage.Find(X509FindType.FindBySubjectDistinguishedName, Nome, false);
                    // Several certificates can match the name; only the first one is returned.
                    if (x509SubjectName.Count == 0)
                        throw new CertificadoDigitalException("Nenhum certificado válido foi encontrado com o " +
                            "nome informado: " + Nome);
                    else
                        x509Selecionado = x509SubjectName[0];
                }

                return x509Selecionado;
            }
            catch (Exception ex)
            {
                // Every exception is rewrapped here, including the CertificadoDigitalExceptions
                // thrown above, keeping only the message, so the original type and stack trace are
                // lost.
                throw new CertificadoDigitalException(ex.Message);
            }
            finally
            {
                //Fecha o repositório também quando a seleção falha.
                if (x509Store != null)
                    x509Store.Close();
            }
        }

        
    }
}
