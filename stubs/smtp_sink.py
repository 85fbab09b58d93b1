"""SMTP sink standing in for the mail server (see README): accepts every mail, prints it and
keeps it as <n>.eml in the folder given. Usage: smtp_sink.py <port> <folder>"""
import asyncore, os, smtpd, sys, warnings

warnings.filterwarnings("ignore", category=DeprecationWarning)
port, folder = int(sys.argv[1]), sys.argv[2]
os.makedirs(folder, exist_ok=True)


class Sink(smtpd.SMTPServer):
    def process_message(self, peer, mailfrom, rcpttos, data, **kwargs):
        text = data.decode("utf-8", "replace") if isinstance(data, bytes) else data
        name = os.path.join(folder, "%d.eml" % (len(os.listdir(folder)) + 1))
        with open(name, "w", encoding="utf-8") as f:
            f.write("X-Rcpt-To: %s\n%s" % (", ".join(rcpttos), text))
        print("mail from %s to %s\n%s\n" % (mailfrom, ", ".join(rcpttos), text), flush=True)


Sink(("127.0.0.1", port), None, decode_data=False)
asyncore.loop()
