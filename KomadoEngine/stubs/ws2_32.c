/* Stand-in for Windows' ws2_32.dll on Linux: the build makes it libws2_32.so beside KomadoEngine.dll,
   which Mono loads for [DllImport("ws2_32.dll")]. Sockets here need no Winsock start-up, so there is
   nothing to clean up. */
int WSACleanup(void)
{
    return 0;
}
