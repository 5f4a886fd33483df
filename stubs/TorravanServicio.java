// Stand-in for the local signing service that both programs call, built into
// TorravanServicio.jar: an HTTP server on 127.0.0.1 port 9998 whose
// GET /TorravanFirmaServicio/Apagar answers one line of text and then stops, so the process
// ends. It writes nothing to stdout or stderr.
import com.sun.net.httpserver.HttpServer;
import java.net.InetSocketAddress;
import java.nio.charset.StandardCharsets;

public class TorravanServicio {
    public static void main(String[] args) throws Exception {
        HttpServer server = HttpServer.create(new InetSocketAddress("127.0.0.1", 9998), 0);
        server.createContext("/TorravanFirmaServicio/Apagar", exchange -> {
            if (!exchange.getRequestMethod().equals("GET")) {
                exchange.sendResponseHeaders(405, -1);
                exchange.close();
                return;
            }
            byte[] body = "Servicio apagado\n".getBytes(StandardCharsets.UTF_8);
            exchange.sendResponseHeaders(200, body.length);
            exchange.getResponseBody().write(body);
            exchange.close();
            new Thread(() -> server.stop(0)).start();
        });
        server.start();
    }
}
