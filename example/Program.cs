using System;

namespace NetHelper.Przyklad
{
    /// <summary>
    /// Część programu głównego: ustawia połączenie i woła bibliotekę.
    /// mono Przyklad.exe POLACZENIE PLIK_XML
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            NetHelperGlo.connectionString = args[0];
            Console.WriteLine("ConvertDateToClarion(\"2000-01-01\") = " + NetHelperFunction.ConvertDateToClarion("2000-01-01"));
            Console.WriteLine("StartImportMagZakupSprzedazInterPlikXml = " + NetHelper.StartImportMagZakupSprzedazInterPlikXml(1, 1, 1, args[1]));
        }
    }
}
