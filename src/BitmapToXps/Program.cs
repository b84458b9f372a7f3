/*
 * Console entry point that treats every argument except the last as an input image path and the
 * last as the output XPS file path. It then builds one XPS document in which each page is sized
 * from its image's own pixel size and resolution.
 */
using System;
using System.Collections.Generic;
using PeldaLin;

namespace BitmapToXps
{
    class Program
    {
        private const string DescriptionUseProgram =
            "Описание использования программы:\n" +
            "BitmapToXps.exe [изображение 1] [изображение 2] .. [изображение N] [имя XPS файла]\n" +
            "Поддерживается работа с файлами в форматах: TIFF, PNG, JPEG, BMP";

        private const string ExampleUseProgram =
            "Пример использования программы:\n" +
            "BitmapToXps.exe \"изображение 1\" \"изображение 2\" xpsFile.xps.\n\n";

        [STAThread]
        static void Main(string[] args)
        {
            // At least one image and one output path are needed; with fewer arguments only the
            // usage text is printed and no file is written.
            if (args.Length < 2)
            {
                Console.WriteLine("Количество входных параметров должно быть два и более.");
                Console.WriteLine(DescriptionUseProgram);
                Console.WriteLine(ExampleUseProgram);
                return;
            }

            try
            {
                var imagesPath = new List<string>();
                for (int i = 0; i < args.Length-1; i++)
                {
                    imagesPath.Add(args[i]);
                }
                var xpsExporter = new XpsExporter();
                xpsExporter.CreateXpsDocumentFromImages(imagesPath, args[args.Length - 1], true);
            }
            catch (Exception exception)
            {
                // Any failure, such as an unsupported image format, is reported by its message
                // followed by the usage text.
                Console.WriteLine(exception.Message);
                Console.WriteLine(DescriptionUseProgram);
                Console.WriteLine(ExampleUseProgram);
            }
        }
    }
}
