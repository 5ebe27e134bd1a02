// Substituto (stand-in) do diálogo de certificados do Windows (CryptUI, parte do host).
// No Mono o X509Certificate2UI.SelectFromCollection existe, mas lança NotImplementedException,
// e nenhum pacote traz esse diálogo. Este arquivo faz a mesma escolha no console, com o único
// membro chamado (por CertificadoDigital.SelecionarPorNome). O NFSePBHUtil.csproj só o compila
// fora do Windows, e lá dentro ele toma o lugar do tipo do Mono (aviso CS0436).
using System;

namespace System.Security.Cryptography.X509Certificates
{
    internal static class X509Certificate2UI
    {
        /// <summary>
        /// Lista os certificados numerados e lê o número escolhido. Linha vazia ou número fora
        /// da lista devolve uma coleção vazia, como cancelar o diálogo.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificados, string titulo, string mensagem, X509SelectionFlag selecao)
        {
            //Escrevemos no Error para que a saída padrão fique só com o resultado do chamador.
            Console.Error.WriteLine(titulo);
            Console.Error.WriteLine(mensagem);
            for (int i = 0; i < certificados.Count; i++)
                Console.Error.WriteLine((i + 1) + " - " + certificados[i].Subject);
            Console.Error.Write("Número do certificado (vazio cancela): ");

            X509Certificate2Collection selecionados = new X509Certificate2Collection();
            int numero;
            if (int.TryParse(Console.ReadLine(), out numero) && numero >= 1 && numero <= certificados.Count)
                selecionados.Add(certificados[numero - 1]);
            return selecionados;
        }
    }
}
