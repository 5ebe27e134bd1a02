/*
 * Declares the dispatch interface that COM clients use to sign either a chosen tag or a whole XML
 * document, getting the signed text and a status code.
 */
using System;
using System.Runtime.InteropServices;

namespace NFSePBHInterop
{
    [Guid("69C85C8D-DBEB-4d85-83A7-7E5077AD11BA")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface INFSeUtilPBH
    {
        [DispId(1)]
        System.String AssinarTag(System.String XML, System.String Tag, out Retorno CodigoRetorno);

        [DispId(2)]
        System.String AssinarXML(System.String XML, out Retorno CodigoRetorno);

        void Dispose();
    }

    /// <summary>
    /// The wrapper fills these values by casting the library's status enum, so their numeric values
    /// must line up with it.
    /// </summary>
    public enum Retorno
    {
        Sucesso,
        Falha,
        ErroValidacaoXml
    };
}
