/*
 * Exposes an XML signer to COM by wrapping one NFSePBHUtil.NFSeUtilPBH instance. The constructor
 * creates that instance. Both signing methods pass their input to an Assinar overload and return
 * its string. They convert its status to the interop enum by numeric cast. Dispose releases the
 * instance, so the signing methods need it to run first.
 */
using System;
using System.Runtime.InteropServices;

namespace NFSePBHInterop
{
    /// <summary>
    /// Classe que gerencia a classe de assinatura e validação do XML para o 
    /// padrão ABRASF.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("NFSeUtilPBH")]
    [Guid("C23A3ABF-BEB2-48F2-AD3F-F2310D315817")]
    public class NFSeUtilPBH : INFSeUtilPBH
    {
        private NFSePBHUtil.NFSeUtilPBH assinador;

        public NFSeUtilPBH()
        {
            assinador = new NFSePBHUtil.NFSeUtilPBH();
        }

        public string AssinarTag(string XML, string Tag, out Retorno CodigoRetorno)
        {
            NFSePBHUtil.NFSeUtilPBH.Retorno outRetorno;
            string retorno;
            retorno = assinador.Assinar(XML, Tag, out outRetorno);
            // The cast maps by number with no range check, so a library value with no match here
            // reaches the caller as an undefined Retorno.
            CodigoRetorno = (Retorno)outRetorno;
            return retorno;
        }

        public string AssinarXML(string XML, out Retorno CodigoRetorno)
        {
            NFSePBHUtil.NFSeUtilPBH.Retorno outRetorno;
            string retorno;
            retorno = assinador.Assinar(XML, out outRetorno);
            CodigoRetorno = (Retorno)outRetorno;
            return retorno;
        }

        public void Dispose()
        {
            // Clearing the field after disposal makes a second Dispose call do nothing.
            if (assinador != null)
            {
                assinador.Dispose();
                assinador = null;
            }
        }
    }
}
