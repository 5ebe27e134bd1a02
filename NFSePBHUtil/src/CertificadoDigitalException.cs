/*
 * Declares two exception types, one for certificate selection and one for signing. Each can be
 * built from a message or from another exception, of which only Message is kept, with no inner
 * exception.
 */
using System;


namespace NFSePBHUtil
{
    class CertificadoDigitalException : Exception
    {
        public CertificadoDigitalException(Exception ex)
            : base(ex.Message)
        {
        }

        public CertificadoDigitalException(String mensagem)
            : base(mensagem)
        {
        }
    }


    class AssinaturaDigitalException : Exception
    {
        public AssinaturaDigitalException(Exception ex)
            : base(ex.Message)
        {
        }

        public AssinaturaDigitalException(String mensagem)
            : base(mensagem)
        {
        }
    }
}
