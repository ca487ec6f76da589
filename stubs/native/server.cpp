// Stand-in for the Obbetec server: obbetec-server PORT FOLDER. It listens on 127.0.0.1, makes
// FOLDER when it is missing, and greets each client with a line holding the folder's full path.
// The server runs no SQL: the client stand-in runs it on that folder, as in embedded mode. A
// client's socket stays open until the client closes it.

#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

#include <climits>
#include <csignal>
#include <cstdio>
#include <cstdlib>
#include <string>
#include <thread>

int main(int argc, char **argv)
{
    if (argc != 3) {
        fprintf(stderr, "usage: obbetec-server PORT FOLDER\n");
        return 2;
    }
    char folder[PATH_MAX];
    mkdir(argv[2], 0777);
    if (!realpath(argv[2], folder)) {
        perror(argv[2]);
        return 1;
    }
    int fd = socket(AF_INET, SOCK_STREAM, 0), one = 1;
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    sockaddr_in addr = {};
    addr.sin_family = AF_INET;
    addr.sin_port = htons(atoi(argv[1]));
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (bind(fd, reinterpret_cast<sockaddr *>(&addr), sizeof addr) != 0 || listen(fd, 16) != 0) {
        perror("obbetec-server");
        return 1;
    }
    signal(SIGPIPE, SIG_IGN);
    printf("obbetec-server: listening on 127.0.0.1:%s for %s\n", argv[1], folder);
    fflush(stdout);
    std::string greeting = std::string(folder) + "\n";
    for (;;) {
        int client = accept(fd, nullptr, nullptr);
        if (client < 0)
            continue;
        std::thread([client, greeting] {
            char buf[256];
            if (write(client, greeting.data(), greeting.size()) > 0)
                while (read(client, buf, sizeof buf) > 0) {
                }
            close(client);
        }).detach();
    }
}
