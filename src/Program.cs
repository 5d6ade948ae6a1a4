using System;
using System.Text;


namespace AzureBDL {
    class Program {

        //********************************************************
        //  メソッド名　：Main
        //  メソッド説明：Blobコンテナリストの表示
        //  引数　　　　：args アカウント名、アカウントキー
        //  戻り値　　　：終了コード
        //********************************************************
        static int Main(String[] args) {
            if (args.Length != 2) {
                Console.Error.WriteLine("usage: AzureBDL <accountName> <accountKey>");
                return 1;
            }

            // BlobContainer reads the response as Shift_JIS, which .NET only has once the
            // code-page provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            String[] containerList = new BlobContainer().getBlobContainerList(args[0], args[1]);
            if (containerList == null) {
                Console.Error.WriteLine("error: the container list could not be read");
                return 1;
            }

            foreach (String containerName in containerList) {
                Console.WriteLine(containerName);
            }
            return 0;
        }
    }
}
