/*
 * Wraps XML signing behind calls that report the outcome through an out code instead of throwing.
 * The first call to either Assinar selects a certificate interactively and caches it in a field
 * for later calls, until Dispose clears it. On a signing error the returned string holds the error
 * message and stack trace instead of XML, and the code is set to Falha, so callers must check the
 * code before using the result.
 */
using System;
using NFSePBHUtil.Properties;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;


namespace NFSePBHUtil
{
    public class NFSeUtilPBH : IDisposable
    {
        private X509Certificate2 certificado;

        public enum Retorno
        {
            Sucesso,
            Falha,
            ErroValidacaoXml
        }

        public NFSeUtilPBH()
        {
            
        }

        /// <summary>
        /// Assina XML passado por parâmetro, sendo Tag = Node que se busca para assinar
        /// </summary>
        /// <param name="XML"></param>
        /// <param name="TagAssinar"></param>
        /// <param name="CodigoRetorno"></param>
        /// <returns>Retorna uma string com o XML assinado</returns>
        public string Assinar(string XML, string TagAssinar, out Retorno CodigoRetorno)
        {
            // This call is outside the try, so a failed certificate selection is thrown to the
            // caller rather than returned as Falha.
            SelecionarCertificado();
            string xmlAssinado;
            try
            {
                xmlAssinado = AssinaturaXML.Assinar(XML, certificado, TagAssinar);
                CodigoRetorno = Retorno.Sucesso;
            }
            catch (Exception ex)
            {
                xmlAssinado = ex.Message + "\nStackTrace: " + ex.StackTrace;
                CodigoRetorno = Retorno.Falha;
            }

            return xmlAssinado;
        }

        private void SelecionarCertificado()
        {
            try
            {
                // Selection happens only once; after a certificate is cached, no dialog appears on
                // later calls.
                if (certificado == null)
                {
                    certificado = CertificadoDigital.Selecionar();
                }
            }
            catch (Exception ex)
            {
                // Rethrows as a plain Exception with a prefixed message, without keeping the
                // original exception as the inner exception.
                throw new Exception("Erro ao selecionar o certificado digital.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Assina XML passado por parametro.
        /// </summary>
        /// <param name="XML"></param>
        /// <param name="CodigoRetorno"></param>
        /// <returns>Retorna o XML assinado</returns>
        public string Assinar(string XML, out Retorno CodigoRetorno)
        {
            SelecionarCertificado();
            string xmlAssinado;
            try
            {
                xmlAssinado = AssinaturaXML.Assinar(XML, certificado);
                CodigoRetorno = Retorno.Sucesso;
            }
            catch (Exception ex)
            {
                CodigoRetorno = Retorno.Falha;
                xmlAssinado = ex.Message + "\nStackTrace: " + ex.StackTrace;
            }
            return xmlAssinado;
        }

        public void Dispose()
        {
            // Only drops the cached reference, so a later Assinar call selects a certificate
            // again.
            certificado = null;
        }
    }
}
