#!/usr/bin/env python3
"""Stand-in for the GSM modem, a device that Galrodex drives over a serial port; not Galrodex.

Opens a pseudo-terminal, links its slave to LINK and serves the AT commands that ModemClient
sends. The SIM's message memory is the folder FOLDER/inbox: each file NAME.sms there is a received
message, its first line the sender's number and the rest its text, dated when the file arrived.
AT+CMGD deletes the file. Each message sent with AT+CMGS is appended to FOLDER/sent.txt as
"number<TAB>text". With --pin the SIM is locked until AT+CPIN gives that PIN, which is answered
with OK and then "+CPIN: READY", as modems do. Galrodex needs ptyserial.so preloaded to open the
pseudo-terminal.

Usage: gsm_modem.py LINK FOLDER [--signal RSSI] [--pin PIN]
"""
import argparse
import os
import pty
import re
import time
import tty

parser = argparse.ArgumentParser()
parser.add_argument('link')
parser.add_argument('folder')
parser.add_argument('--signal', type=int, default=20, help='the received signal strength, 0 to 31')
parser.add_argument('--pin', help='the SIM PIN; without it the SIM is ready')
options = parser.parse_args()

inbox = os.path.join(options.folder, 'inbox')
os.makedirs(inbox, exist_ok=True)
master, slave = pty.openpty()  # the slave stays open here, so the line never hangs up
tty.setraw(slave)
if os.path.lexists(options.link):
    os.remove(options.link)
os.symlink(os.ttyname(slave), options.link)

indexes = {}  # message file name -> its index in the SIM memory
read = set()
locked = options.pin is not None
sent_count = 0


def answer(text):
    os.write(master, text.encode('latin-1', 'replace'))


def stored_messages():
    for name in sorted(os.listdir(inbox)):
        if name.endswith('.sms') and name not in indexes:
            indexes[name] = max(indexes.values(), default=0) + 1
    for name in list(indexes):
        if not os.path.exists(os.path.join(inbox, name)):
            del indexes[name]
    return sorted((index, name) for name, index in indexes.items())


def list_messages():
    lines = []
    for index, name in stored_messages():
        path = os.path.join(inbox, name)
        with open(path, encoding='utf-8') as message:
            number, _, text = message.read().partition('\n')
        arrived = time.localtime(os.path.getmtime(path))
        quarters = arrived.tm_gmtoff // 900
        date = time.strftime('%y/%m/%d,%H:%M:%S', arrived) + '%+03d' % quarters
        status = 'REC READ' if name in read else 'REC UNREAD'
        read.add(name)
        lines.append('+CMGL: %d,"%s","%s",,"%s"\r\n%s\r\n' % (index, status, number.strip(), date, text.rstrip('\n')))
    return ''.join(lines)


def delete_message(index):
    for stored, name in stored_messages():
        if stored == index:
            os.remove(os.path.join(inbox, name))
            return True
    return False


def command(line):
    """Answers one command line; returns the recipient's number after AT+CMGS, else None."""
    global locked
    line = line.strip()
    if not line:
        return None
    upper = line.upper()
    if upper == 'AT+CMGF=1' or upper.startswith('AT+CSMP='):
        answer('\r\nOK\r\n')
    elif upper == 'AT+CPIN?':
        answer('\r\n+CPIN: %s\r\n\r\nOK\r\n' % ('SIM PIN' if locked else 'READY'))
    elif re.fullmatch(r'AT\+CPIN="[^"]*"', upper) and locked:
        locked = line[9:-1] != options.pin
        answer('\r\n+CME ERROR: 16\r\n' if locked else '\r\nOK\r\n\r\n+CPIN: READY\r\n')
    elif upper == 'AT+CSQ':
        answer('\r\n+CSQ: %d,99\r\n\r\nOK\r\n' % options.signal)
    elif upper.startswith('AT+CMGL'):
        answer('\r\n' + list_messages() + '\r\nOK\r\n')
    elif re.fullmatch(r'AT\+CMGD=\d+', upper):
        answer('\r\nOK\r\n' if delete_message(int(upper[8:])) else '\r\n+CMS ERROR: 321\r\n')
    elif re.fullmatch(r'AT\+CMGS="[^"]+"', upper):
        answer('\r\n> ')
        return line[9:-1]
    else:
        answer('\r\nERROR\r\n')
    return None


buffer = ''
recipient = None
while True:
    buffer += os.read(master, 4096).decode('latin-1')
    while True:
        if recipient is not None:
            end = buffer.find('\x1a')
            if end < 0:
                break
            body, buffer = buffer[:end], buffer[end + 1:]
            sent_count += 1
            with open(os.path.join(options.folder, 'sent.txt'), 'a', encoding='latin-1') as sent:
                sent.write('%s\t%s\n' % (recipient, body))
            answer('\r\n+CMGS: %d\r\n\r\nOK\r\n' % sent_count)
            recipient = None
        else:
            end = buffer.find('\r')
            if end < 0:
                break
            line, buffer = buffer[:end], buffer[end + 1:].lstrip('\n')
            recipient = command(line)
