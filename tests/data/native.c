/* Test input for the PE tests: a small native DLL with exports (one of them forwarded, see
   native.def) and a TLS directory with one callback. Built once with Debian's mingw-w64:
     i686-w64-mingw32-gcc -shared -O1 -s -o native32.dll native.c native.def
     x86_64-w64-mingw32-gcc -shared -O1 -s -o native64.dll native.c native.def
   native32-signed.dll is native32.dll signed with a throwaway self-signed key:
     openssl req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -subj "/CN=NetPE test"
     openssl pkcs12 -export -out key.pfx -inkey key.pem -in cert.pem -passout pass:
     osslsigncode sign -pkcs12 key.pfx -pass "" -in native32.dll -out native32-signed.dll */
#include <windows.h>

int counter = 7;

int add(int a, int b)
{
    return a + b;
}

static void NTAPI on_tls(PVOID module, DWORD reason, PVOID reserved)
{
    if (reason == DLL_THREAD_ATTACH)
        counter++;
}

__attribute__((section(".CRT$XLB"), used)) PIMAGE_TLS_CALLBACK tls_callback = on_tls;
