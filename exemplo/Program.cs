using System;
using System.IO;
using NFSePBHInterop;

namespace Exemplo
{
    /// <summary>
    /// Faz a parte do cliente COM (o programa de faturamento): cria o NFSeUtilPBH, assina o
    /// XML do arquivo e escreve o código de retorno e, depois dele, o texto retornado.
    /// Uso: Exemplo arquivo.xml [Tag]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            //Como um cliente COM, usamos o objeto apenas pela interface.
            INFSeUtilPBH nfse = new NFSeUtilPBH();
            string xml = File.ReadAllText(args[0]);
            Retorno codigo;
            string retorno;

            if (args.Length > 1)
                retorno = nfse.AssinarTag(xml, args[1], out codigo);
            else
                retorno = nfse.AssinarXML(xml, out codigo);

            Console.WriteLine(codigo);
            Console.WriteLine(retorno);
            nfse.Dispose();
        }
    }
}
