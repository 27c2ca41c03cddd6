#!/usr/bin/env python3
"""usage: machine.py [--db FILE] init | result PLPARTNO [--plc ID] [--batch ID] [--name TEXT]
Stand-in for the POKAYOKE machine's own SQLite database (C:\\MelmeVex\\DB\\DB.db on the station;
the program reads it through the MelmeVexDb setting). `init` creates the database and its Result
table; `result` appends one machine result row, which MenuOperadorPOKAYOKES picks up on its next
one-second poll (newest RowID) as a finished piece of part PLPARTNO."""
import os, sqlite3, sys
from datetime import datetime

DEFAULT_DB = os.environ.get('MELMEVEX_DB', '/var/lib/belrevex/MelmeVex/DB/DB.db')


def connect(path):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    conn = sqlite3.connect(path)
    conn.execute('PRAGMA journal_mode=WAL')
    conn.execute('''CREATE TABLE IF NOT EXISTS Result (
        RowID INTEGER PRIMARY KEY AUTOINCREMENT,
        PLCID TEXT, BatchID TEXT, Name TEXT,
        CreaterDT TEXT NOT NULL,
        PLPartNo TEXT)''')
    return conn


def main(argv):
    db = DEFAULT_DB
    if argv[:1] == ['--db']:
        db, argv = argv[1], argv[2:]
    if not argv or argv[0] not in ('init', 'result') or (argv[0] == 'result' and len(argv) < 2):
        sys.exit(__doc__)
    conn = connect(db)
    if argv[0] == 'result':
        opts = dict(zip(argv[2::2], argv[3::2]))
        conn.execute('INSERT INTO Result (PLCID, BatchID, Name, CreaterDT, PLPartNo) VALUES (?, ?, ?, ?, ?)',
                     (opts.get('--plc', '1'), opts.get('--batch', ''), opts.get('--name', ''),
                      datetime.now().strftime('%Y-%m-%d %H:%M:%S'), argv[1]))
        conn.commit()
        print(conn.execute('SELECT MAX(RowID) FROM Result').fetchone()[0])
    conn.close()


if __name__ == '__main__':
    main(sys.argv[1:])
