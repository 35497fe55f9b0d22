// MongoDB stand-in: a small in-memory server that speaks MongoDB's wire protocol (OP_QUERY
// handshake, OP_MSG commands) for BackEndTemplate's tests and start, where no MongoDB server
// can be had. Query, projection, update and aggregation work is handed to mingo; bson encodes.
// Only the commands that MongoDB.Driver 2.30 sends for this project's calls are answered;
// any other command gets an error reply. Data stays in memory while the process runs.
'use strict';
require('mingo/init/system');
const net = require('net');
const mingo = require('mingo');
const { BSON, EJSON, ObjectId, Long } = require('bson');

const port = Number(process.argv[2] || process.env.MONGO_PORT || 27017);
const dbs = new Map(); // database name -> Map(collection name -> { docs, indexes })
const cursors = new Map(); // cursor id -> { ns, docs }
let nextCursorId = 1;

const keyOf = (v) => EJSON.stringify({ v }, { relaxed: false });
const clone = (doc) => BSON.deserialize(BSON.serialize(doc));

class CommandError extends Error {
  constructor(code, codeName, message) { super(message); this.code = code; this.codeName = codeName; }
}

function database(name, create) {
  if (!dbs.has(name) && create) dbs.set(name, new Map());
  return dbs.get(name);
}

function collection(dbName, name, create = true) {
  const db = database(dbName, create);
  if (!db) return null;
  if (!db.has(name) && create) db.set(name, { docs: [], indexes: [{ v: 2, key: { _id: 1 }, name: '_id_' }] });
  return db.get(name) || null;
}

// Removes the documents whose TTL-indexed date is older than the index allows.
function expire() {
  const now = Date.now();
  for (const db of dbs.values()) {
    for (const coll of db.values()) {
      for (const index of coll.indexes) {
        if (index.expireAfterSeconds === undefined) continue;
        const field = Object.keys(index.key)[0];
        coll.docs = coll.docs.filter((doc) => {
          const value = resolve(doc, field)[0];
          return !(value instanceof Date) || value.getTime() + Number(index.expireAfterSeconds) * 1000 > now;
        });
      }
    }
  }
}

// Values at a dotted path; arrays on the way are unwound.
function resolve(value, path) {
  let values = [value];
  for (const part of path.split('.')) {
    values = values.flatMap((v) => (Array.isArray(v) ? v : [v]))
      .filter((v) => v !== null && typeof v === 'object' && part in v)
      .map((v) => v[part]);
  }
  return values.flatMap((v) => (Array.isArray(v) ? v : [v]));
}

const words = (text) => String(text).toLowerCase().split(/[^\p{L}\p{N}_]+/u).filter(Boolean);

// Takes $text out of a filter (top level or inside $and) and applies it through the text index.
function textFilter(coll, filter) {
  let search = null;
  const strip = (f) => {
    if (!f || typeof f !== 'object') return f;
    const out = {};
    for (const [k, v] of Object.entries(f)) {
      if (k === '$text') search = v.$search;
      else if (k === '$and') out.$and = v.map(strip).filter((x) => Object.keys(x).length);
      else out[k] = v;
    }
    if (out.$and && !out.$and.length) delete out.$and;
    return out;
  };
  const rest = strip(filter || {});
  if (search === null) return { docs: coll ? coll.docs : [], filter: rest };
  const index = coll && coll.indexes.find((i) => Object.values(i.key).includes('text'));
  if (!index) throw new CommandError(27, 'IndexNotFound', 'text index required for $text query');
  const fields = Object.keys(index.key).filter((k) => index.key[k] === 'text');
  const wanted = words(search);
  const docs = coll.docs.filter((doc) => {
    const have = new Set(fields.flatMap((f) => resolve(doc, f)).flatMap(words));
    return wanted.some((w) => have.has(w));
  });
  return { docs, filter: rest };
}

function query(coll, filter) {
  const { docs, filter: rest } = textFilter(coll, filter);
  const q = new mingo.Query(rest);
  return docs.filter((d) => q.test(d));
}

function cursorReply(ns, docs, batchSize, first = true) {
  const size = batchSize > 0 ? batchSize : docs.length;
  const batch = docs.slice(0, size);
  let id = 0;
  if (docs.length > size) {
    id = nextCursorId++;
    cursors.set(id, { ns, docs: docs.slice(size) });
  }
  return { cursor: { [first ? 'firstBatch' : 'nextBatch']: batch, id: Long.fromNumber(id), ns }, ok: 1 };
}

function applyUpdate(doc, update, inserting) {
  if (Array.isArray(update)) throw new CommandError(9, 'FailedToParse', 'pipeline updates are not supported');
  const ops = Object.keys(update);
  if (!ops.length || !ops[0].startsWith('$')) {
    return Object.assign({ _id: doc._id }, update);
  }
  for (const op of ops) {
    if (op === '$setOnInsert') { if (inserting) mingo.update(doc, { $set: update[op] }); continue; }
    mingo.update(doc, { [op]: update[op] });
  }
  return doc;
}

function seedFromQuery(filter) {
  const seed = {};
  for (const [k, v] of Object.entries(filter || {})) {
    if (k.startsWith('$')) continue;
    if (v && typeof v === 'object' && !(v instanceof Date) && !(v instanceof ObjectId) && Object.keys(v).some((x) => x.startsWith('$'))) {
      if ('$eq' in v) mingo.update(seed, { $set: { [k]: v.$eq } });
    } else {
      mingo.update(seed, { $set: { [k]: v } });
    }
  }
  return seed;
}

function insertDocs(coll, dbName, name, docs) {
  const writeErrors = [];
  let n = 0;
  for (let i = 0; i < docs.length; i++) {
    const doc = docs[i];
    if (doc._id === undefined) doc._id = new ObjectId();
    const key = keyOf(doc._id);
    if (coll.docs.some((d) => keyOf(d._id) === key)) {
      writeErrors.push({ index: i, code: 11000, errmsg: `E11000 duplicate key error collection: ${dbName}.${name} index: _id_ dup key: { _id: ${EJSON.stringify(doc._id)} }` });
      break;
    }
    coll.docs.push(doc);
    n++;
  }
  return { n, writeErrors };
}

function upsert(coll, filter, update) {
  let doc = applyUpdate(seedFromQuery(filter), update, true);
  if (doc._id === undefined) doc = Object.assign({ _id: new ObjectId() }, doc);
  coll.docs.push(doc);
  return doc;
}

function sorted(docs, sort) {
  return sort && Object.keys(sort).length ? new mingo.Query({}).find(docs).sort(sort).all() : docs;
}

const commands = {
  hello: () => ({
    isWritablePrimary: true, ismaster: true, helloOk: true, maxBsonObjectSize: 16777216,
    maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
    logicalSessionTimeoutMinutes: 30, connectionId: 1, minWireVersion: 0, maxWireVersion: 17,
    readOnly: false, ok: 1,
  }),
  ping: () => ({ ok: 1 }),
  buildInfo: () => ({ version: '6.0.0', versionArray: [6, 0, 0, 0], maxBsonObjectSize: 16777216, ok: 1 }),
  endSessions: () => ({ ok: 1 }),

  insert(cmd, db) {
    const coll = collection(db, cmd.insert);
    const { n, writeErrors } = insertDocs(coll, db, cmd.insert, cmd.documents || []);
    return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
  },

  find(cmd, db) {
    const coll = collection(db, cmd.find, false);
    let docs = sorted(coll ? query(coll, cmd.filter) : [], cmd.sort);
    const skip = Number(cmd.skip || 0);
    const limit = Math.abs(Number(cmd.limit || 0));
    docs = docs.slice(skip, limit ? skip + limit : undefined);
    if (cmd.projection && Object.keys(cmd.projection).length) {
      docs = new mingo.Query({}).find(docs, cmd.projection).all();
    }
    return cursorReply(`${db}.${cmd.find}`, docs, cmd.singleBatch ? 0 : Number(cmd.batchSize || 0));
  },

  getMore(cmd) {
    const id = Number(cmd.getMore);
    const cursor = cursors.get(id);
    if (!cursor) throw new CommandError(43, 'CursorNotFound', `cursor id ${id} not found`);
    cursors.delete(id);
    return cursorReply(cursor.ns, cursor.docs, Number(cmd.batchSize || 0), false);
  },

  killCursors(cmd) {
    const ids = (cmd.cursors || []).map((c) => Number(c));
    ids.forEach((id) => cursors.delete(id));
    return { cursorsKilled: ids.map((id) => Long.fromNumber(id)), cursorsNotFound: [], cursorsAlive: [], cursorsUnknown: [], ok: 1 };
  },

  update(cmd, db) {
    const coll = collection(db, cmd.update);
    let n = 0, nModified = 0;
    const upserted = [];
    (cmd.updates || []).forEach((u, index) => {
      let matched = query(coll, u.q);
      if (!u.multi) matched = matched.slice(0, 1);
      if (!matched.length && u.upsert) {
        upserted.push({ index, _id: upsert(coll, u.q, u.u)._id });
        n++;
        return;
      }
      for (const doc of matched) {
        const before = keyOf(doc);
        const after = applyUpdate(doc, u.u, false);
        if (after !== doc) coll.docs[coll.docs.indexOf(doc)] = after;
        n++;
        if (keyOf(after) !== before) nModified++;
      }
    });
    return upserted.length ? { n, nModified, upserted, ok: 1 } : { n, nModified, ok: 1 };
  },

  delete(cmd, db) {
    const coll = collection(db, cmd.delete, false);
    let n = 0;
    for (const d of cmd.deletes || []) {
      if (!coll) break;
      let matched = query(coll, d.q);
      if (Number(d.limit) === 1) matched = matched.slice(0, 1);
      coll.docs = coll.docs.filter((doc) => !matched.includes(doc));
      n += matched.length;
    }
    return { n, ok: 1 };
  },

  findAndModify(cmd, db) {
    const coll = collection(db, cmd.findAndModify);
    const doc = sorted(query(coll, cmd.query), cmd.sort)[0];
    let value = null;
    const lastErrorObject = { n: 0, updatedExisting: false };
    if (doc && cmd.remove) {
      coll.docs.splice(coll.docs.indexOf(doc), 1);
      value = doc;
      lastErrorObject.n = 1;
    } else if (doc) {
      const before = clone(doc);
      const after = applyUpdate(doc, cmd.update, false);
      if (after !== doc) coll.docs[coll.docs.indexOf(doc)] = after;
      value = cmd.new ? after : before;
      Object.assign(lastErrorObject, { n: 1, updatedExisting: true });
    } else if (cmd.upsert && cmd.update) {
      const created = upsert(coll, cmd.query, cmd.update);
      value = cmd.new ? created : null;
      Object.assign(lastErrorObject, { n: 1, upserted: created._id });
    }
    if (value && cmd.fields && Object.keys(cmd.fields).length) {
      value = new mingo.Query({}).find([value], cmd.fields).all()[0];
    }
    return { lastErrorObject, value, ok: 1 };
  },

  count(cmd, db) {
    const coll = collection(db, cmd.count, false);
    let n = coll ? query(coll, cmd.query).length : 0;
    n = Math.max(0, n - Number(cmd.skip || 0));
    if (cmd.limit) n = Math.min(n, Math.abs(Number(cmd.limit)));
    return { n, ok: 1 };
  },

  distinct(cmd, db) {
    const coll = collection(db, cmd.distinct, false);
    const seen = new Map();
    for (const doc of coll ? query(coll, cmd.query) : []) {
      for (const v of resolve(doc, cmd.key)) if (!seen.has(keyOf(v))) seen.set(keyOf(v), v);
    }
    return { values: [...seen.values()], ok: 1 };
  },

  aggregate(cmd, db) {
    const coll = collection(db, cmd.aggregate, false);
    let pipeline = cmd.pipeline || [];
    let docs = coll ? coll.docs : [];
    if (pipeline.length && pipeline[0].$match) {
      docs = coll ? query(coll, pipeline[0].$match) : [];
      pipeline = pipeline.slice(1);
    }
    const out = pipeline.length ? mingo.aggregate(docs, pipeline) : docs;
    return cursorReply(`${db}.${cmd.aggregate}`, out, Number((cmd.cursor || {}).batchSize || 0));
  },

  listDatabases(cmd) {
    const databases = [...dbs.entries()].filter(([, colls]) => colls.size > 0)
      .map(([name]) => ({ name, sizeOnDisk: 0, empty: false }));
    return cmd.nameOnly ? { databases: databases.map(({ name }) => ({ name })), ok: 1 } : { databases, totalSize: 0, ok: 1 };
  },

  listCollections(cmd, db) {
    const colls = [...(database(db, false) || new Map()).keys()]
      .map((name) => ({ name, type: 'collection', options: {}, info: { readOnly: false } }));
    return cursorReply(`${db}.$cmd.listCollections`, query({ docs: colls, indexes: [] }, cmd.filter), 0);
  },

  drop(cmd, db) {
    const d = database(db, false);
    if (!d || !d.delete(cmd.drop)) throw new CommandError(26, 'NamespaceNotFound', 'ns not found');
    return { ns: `${db}.${cmd.drop}`, nIndexesWas: 1, ok: 1 };
  },

  dropDatabase(cmd, db) {
    dbs.delete(db);
    return { dropped: db, ok: 1 };
  },

  createIndexes(cmd, db) {
    const created = !database(db, false) || !database(db, false).has(cmd.createIndexes);
    const coll = collection(db, cmd.createIndexes);
    const before = coll.indexes.length;
    for (const index of cmd.indexes || []) {
      if (!coll.indexes.some((i) => i.name === index.name)) coll.indexes.push(index);
    }
    return { createdCollectionAutomatically: created, numIndexesBefore: before, numIndexesAfter: coll.indexes.length, ok: 1 };
  },
};
commands.isMaster = commands.ismaster = commands.hello;

function run(cmd) {
  const name = Object.keys(cmd)[0];
  const handler = Object.prototype.hasOwnProperty.call(commands, name) ? commands[name] : null;
  if (!handler) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
  try {
    expire();
    return handler(cmd, cmd.$db || 'admin');
  } catch (e) {
    return { ok: 0, errmsg: e.message, code: e.code || 1, codeName: e.codeName || 'InternalError' };
  }
}

function header(length, requestId, responseTo, opCode) {
  const b = Buffer.alloc(16);
  b.writeInt32LE(length, 0); b.writeInt32LE(requestId, 4); b.writeInt32LE(responseTo, 8); b.writeInt32LE(opCode, 12);
  return b;
}

let nextRequestId = 1;

function handle(msg) {
  const requestId = msg.readInt32LE(4);
  const opCode = msg.readInt32LE(12);
  if (opCode === 2004) { // OP_QUERY: only the legacy handshake and commands on <db>.$cmd
    let pos = 20;
    const end = msg.indexOf(0, pos);
    const ns = msg.toString('utf8', pos, end);
    pos = end + 1 + 8;
    const size = msg.readInt32LE(pos);
    const cmd = BSON.deserialize(msg.subarray(pos, pos + size));
    cmd.$db = ns.split('.')[0];
    const body = BSON.serialize(run(cmd.$query || cmd));
    const reply = Buffer.alloc(20);
    reply.writeInt32LE(8, 0); reply.writeBigInt64LE(0n, 4); reply.writeInt32LE(0, 12); reply.writeInt32LE(1, 16);
    return Buffer.concat([header(16 + 20 + body.length, nextRequestId++, requestId, 1), reply, body]);
  }
  if (opCode === 2013) { // OP_MSG
    const flags = msg.readUInt32LE(16);
    const end = flags & 1 ? msg.length - 4 : msg.length;
    let pos = 20;
    let cmd = null;
    const sequences = {};
    while (pos < end) {
      const kind = msg[pos++];
      if (kind === 0) {
        const size = msg.readInt32LE(pos);
        cmd = BSON.deserialize(msg.subarray(pos, pos + size));
        pos += size;
      } else {
        const size = msg.readInt32LE(pos);
        const stop = pos + size;
        const idEnd = msg.indexOf(0, pos + 4);
        const id = msg.toString('utf8', pos + 4, idEnd);
        const docs = [];
        for (let p = idEnd + 1; p < stop;) {
          const s = msg.readInt32LE(p);
          docs.push(BSON.deserialize(msg.subarray(p, p + s)));
          p += s;
        }
        sequences[id] = docs;
        pos = stop;
      }
    }
    Object.assign(cmd, sequences);
    const result = run(cmd);
    if (flags & 2) return null; // moreToCome: the client wants no reply
    const body = BSON.serialize(result);
    const prefix = Buffer.alloc(5);
    return Buffer.concat([header(16 + 5 + body.length, nextRequestId++, requestId, 2013), prefix, body]);
  }
  throw new Error(`unsupported opCode ${opCode}`);
}

net.createServer((socket) => {
  let pending = Buffer.alloc(0);
  socket.on('data', (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      const msg = pending.subarray(0, length);
      pending = pending.subarray(length);
      try {
        const reply = handle(msg);
        if (reply) socket.write(reply);
      } catch (e) {
        console.error(e.message);
        socket.destroy();
        return;
      }
    }
  });
  socket.on('error', () => {});
}).listen(port, '127.0.0.1', () => console.log(`mongo stand-in listening on 127.0.0.1:${port}`));
