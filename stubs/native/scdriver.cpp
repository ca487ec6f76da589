// Stand-in for the Obbetec native client "scdriver" and for the embedded engine it carries.
// It plays CConnection, CCommand, CRecordset, FIELD_INFO, CEmbeddedDB, CBulkImportFile,
// CBulkExportFile and the _node_exception handler for the managed wrappers in src/, and runs
// the SQL on SQLite (../../../shared/DESIGN.md, "The stand-in engine"). Each object is built in
// place in memory that the managed side allocates from get_class_size. The exports are plain C
// names; Obbetec.Data.GarveDex.dll.config maps the decorated entry points to them. Strings cross
// as UTF-16 (char16_t), and a failing call writes its message into the registered handler.

#include <sqlite3.h>

#include <dirent.h>
#include <fcntl.h>
#include <netdb.h>
#include <strings.h>
#include <sys/file.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

#include <algorithm>
#include <cerrno>
#include <codecvt>
#include <cstdint>
#include <cstring>
#include <ctime>
#include <fstream>
#include <iterator>
#include <locale>
#include <map>
#include <memory>
#include <new>
#include <regex>
#include <string>
#include <vector>

namespace {

typedef std::u16string ustr;

// DATA_TYPE values, the same as ObbetecDbType's.
enum {
    T_NULL = 1, T_SMALLINT = 2, T_INT = 3, T_FLOAT = 4, T_DOUBLE = 5, T_DATETIME = 7,
    T_VARCHAR = 8, T_NVARCHAR = 25, T_GUID = 72, T_SMALLMONEY = 100, T_MONEY = 101, T_BIT = 102,
    T_DECIMAL = 2048, T_LONG = 32768, T_BIGINT = 32769, T_TEXT = 32770, T_BLOB = 32771,
    T_NTEXT = 32772
};

// ParameterDirection values that read a variable back.
enum { D_OUTPUT = 2, D_INPUT_OUTPUT = 3 };

const char *const PROCEDURES = "sys_procedures";
const char *const SYSTEM_TABLES[] = {"syscatalogs", "systables", "syscolumns", "sysindexes", "sysprocedures"};

thread_local char16_t *handler;

struct Failure {
    std::string msg;
};

[[noreturn]] void fail(const std::string &msg) { throw Failure{msg}; }

std::string utf8(const char16_t *s)
{
    std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t> conv;
    return s ? conv.to_bytes(s) : std::string();
}

ustr utf16(const std::string &s)
{
    std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t> conv;
    return conv.from_bytes(s);
}

// Copies at most max - 1 characters and the terminator.
void copy16(char16_t *out, const ustr &s, size_t max)
{
    size_t n = std::min(s.size(), max - 1);
    memcpy(out, s.data(), n * 2);
    out[n] = 0;
}

void report(const std::string &msg)
{
    if (handler)
        copy16(handler, utf16(msg.empty() ? "Unknown error." : msg), 512);
}

template <class F> void guarded(F f)
{
    try {
        f();
    } catch (const Failure &e) {
        report(e.msg);
    } catch (const std::exception &e) {
        report(e.what());
    }
}

bool ieq(const std::string &a, const char *b) { return strcasecmp(a.c_str(), b) == 0; }

struct CaseLess {
    bool operator()(const std::string &a, const std::string &b) const { return strcasecmp(a.c_str(), b.c_str()) < 0; }
};

std::string quote(const std::string &name)
{
    std::string q = "\"";
    for (char c : name)
        q += (c == '"') ? std::string("\"\"") : std::string(1, c);
    return q + "\"";
}

std::string strip(const std::string &name) { return (!name.empty() && name[0] == '@') ? name.substr(1) : name; }

// ---- values -------------------------------------------------------------------------------

struct Val {
    int t = SQLITE_NULL;
    sqlite3_int64 i = 0;
    double d = 0;
    std::string s;
};

Val I(sqlite3_int64 i)
{
    Val v;
    v.t = SQLITE_INTEGER;
    v.i = i;
    return v;
}

Val S(const std::string &s)
{
    Val v;
    v.t = SQLITE_TEXT;
    v.s = s;
    return v;
}

Val column(sqlite3_stmt *st, int c)
{
    Val v;
    v.t = sqlite3_column_type(st, c);
    if (v.t == SQLITE_INTEGER)
        v.i = sqlite3_column_int64(st, c);
    else if (v.t == SQLITE_FLOAT)
        v.d = sqlite3_column_double(st, c);
    else if (v.t != SQLITE_NULL)
        v.s.assign(static_cast<const char *>(sqlite3_column_blob(st, c)), sqlite3_column_bytes(st, c));
    return v;
}

void bind(sqlite3_stmt *st, int k, const Val &v)
{
    if (v.t == SQLITE_INTEGER)
        sqlite3_bind_int64(st, k, v.i);
    else if (v.t == SQLITE_FLOAT)
        sqlite3_bind_double(st, k, v.d);
    else if (v.t == SQLITE_TEXT)
        sqlite3_bind_text(st, k, v.s.data(), v.s.size(), SQLITE_TRANSIENT);
    else if (v.t == SQLITE_BLOB)
        sqlite3_bind_blob(st, k, v.s.data(), v.s.size(), SQLITE_TRANSIENT);
    else
        sqlite3_bind_null(st, k);
}

double asDouble(const Val &v) { return v.t == SQLITE_INTEGER ? v.i : v.t == SQLITE_FLOAT ? v.d : atof(v.s.c_str()); }

sqlite3_int64 asInt(const Val &v) { return v.t == SQLITE_INTEGER ? v.i : v.t == SQLITE_FLOAT ? (sqlite3_int64)v.d : atoll(v.s.c_str()); }

std::string asText(const Val &v)
{
    char b[32];
    if (v.t == SQLITE_INTEGER)
        return std::to_string(v.i);
    if (v.t == SQLITE_FLOAT) {
        snprintf(b, sizeof b, "%.15g", v.d);
        return b;
    }
    return v.s;
}

struct TypeInfo {
    int type = 0;
    int prec = 0;
    int scale = 0;
};

// The type of a declared column type; 0 when the name is not one of the engine's.
TypeInfo declaredType(const std::string &decl)
{
    static const std::map<std::string, int> names = {
        {"smallint", T_SMALLINT}, {"tinyint", T_SMALLINT}, {"int", T_INT}, {"integer", T_INT},
        {"bigint", T_BIGINT}, {"float", T_FLOAT}, {"real", T_DOUBLE}, {"double", T_DOUBLE},
        {"datetime", T_DATETIME}, {"date", T_DATETIME}, {"varchar", T_VARCHAR}, {"char", T_VARCHAR},
        {"text", T_TEXT}, {"nvarchar", T_NVARCHAR}, {"nchar", T_NVARCHAR}, {"ntext", T_NTEXT},
        {"blob", T_BLOB}, {"binary", T_BLOB}, {"varbinary", T_BLOB}, {"guid", T_GUID},
        {"uniqueidentifier", T_LONG}, {"long", T_LONG}, {"decimal", T_DECIMAL}, {"numeric", T_DECIMAL},
        {"money", T_MONEY}, {"smallmoney", T_SMALLMONEY}, {"bit", T_BIT}, {"bool", T_BIT}, {"boolean", T_BIT}};
    TypeInfo t;
    std::string d;
    for (char c : decl)
        d += tolower(static_cast<unsigned char>(c));
    size_t start = d.find_first_not_of(" \t");
    if (start == std::string::npos)
        return t;
    size_t end = d.find_first_of(" \t(", start);
    auto it = names.find(d.substr(start, end - start));
    if (it == names.end())
        return t;
    t.type = it->second;
    if (t.type == T_DECIMAL || t.type == T_MONEY || t.type == T_SMALLMONEY) {
        t.prec = (t.type == T_DECIMAL) ? 18 : (t.type == T_MONEY) ? 19 : 10;
        t.scale = 4;
        size_t paren = d.find('(');
        if (paren != std::string::npos && sscanf(d.c_str() + paren, "(%d , %d", &t.prec, &t.scale) == 1)
            t.scale = 0;
    }
    return t;
}

// A column with no declared type takes the type of its first non-null value.
int valueType(const Val &v)
{
    switch (v.t) {
    case SQLITE_INTEGER: return T_BIGINT;
    case SQLITE_FLOAT: return T_DOUBLE;
    case SQLITE_TEXT: return T_NVARCHAR;
    case SQLITE_BLOB: return T_BLOB;
    default: return 0;
    }
}

// An OLE Automation date; a text date goes through SQLite's julianday.
double oleDate(sqlite3 *db, const Val &v)
{
    if (v.t != SQLITE_TEXT)
        return asDouble(v);
    sqlite3_stmt *st = nullptr;
    double day = 0;
    if (sqlite3_prepare_v2(db, "SELECT julianday(?) - 2415018.5", -1, &st, nullptr) == SQLITE_OK) {
        bind(st, 1, v);
        if (sqlite3_step(st) == SQLITE_ROW)
            day = sqlite3_column_double(st, 0);
    }
    sqlite3_finalize(st);
    return day;
}

// A decimal value as invariant text, a real one rounded to the type's scale.
std::string decimalText(const Val &v, const TypeInfo &t)
{
    if (v.t != SQLITE_FLOAT)
        return asText(v);
    char b[400];
    snprintf(b, sizeof b, "%.*f", t.scale, v.d);
    return b;
}

// The unscaled integer in 2, 4 or 8 bytes by precision, or 8 low and 4 high bytes above 18.
std::string encodeDecimal(const Val &v, const TypeInfo &t)
{
    std::string text = decimalText(v, t);
    const char *p = text.c_str();
    while (isspace(static_cast<unsigned char>(*p)))
        p++;
    bool negative = *p == '-';
    if (*p == '-' || *p == '+')
        p++;
    __int128 n = 0;
    int frac = -1;
    for (; *p; p++) {
        if (*p == '.' && frac < 0)
            frac = 0;
        else if (!isdigit(static_cast<unsigned char>(*p)))
            break;
        else if (frac < t.scale) {
            n = n * 10 + (*p - '0');
            if (frac >= 0)
                frac++;
        }
    }
    for (frac = std::max(frac, 0); frac < t.scale; frac++)
        n *= 10;
    if (negative)
        n = -n;
    std::string b;
    if (t.prec <= 2) {
        int16_t x = (int16_t)n;
        b.assign(reinterpret_cast<char *>(&x), sizeof x);
    } else if (t.prec <= 9) {
        int32_t x = (int32_t)n;
        b.assign(reinterpret_cast<char *>(&x), sizeof x);
    } else {
        int64_t low = (int64_t)n;
        b.assign(reinterpret_cast<char *>(&low), sizeof low);
        if (t.prec > 18) {
            int32_t high = (int32_t)(n >> 64);
            b.append(reinterpret_cast<char *>(&high), sizeof high);
        }
    }
    return b;
}

template <class T> std::string bytes(T x) { return std::string(reinterpret_cast<char *>(&x), sizeof x); }

// The field data that the managed reader decodes; empty means NULL.
std::string encode(sqlite3 *db, const Val &v, const TypeInfo &t)
{
    if (v.t == SQLITE_NULL)
        return std::string();
    switch (t.type) {
    case T_NULL: return std::string();
    case T_SMALLINT: return bytes((int16_t)asInt(v));
    case T_INT: return bytes((int32_t)asInt(v));
    case T_LONG:
    case T_BIGINT: return bytes((int64_t)asInt(v));
    case T_FLOAT: return bytes((float)asDouble(v));
    case T_DOUBLE: return bytes(asDouble(v));
    case T_DATETIME: return bytes(oleDate(db, v));
    case T_BIT: return bytes((char)(asInt(v) != 0));
    case T_VARCHAR:
    case T_TEXT: return asText(v) + '\0';
    case T_NVARCHAR:
    case T_NTEXT: {
        ustr u = utf16(asText(v));
        return std::string(reinterpret_cast<const char *>(u.c_str()), (u.size() + 1) * 2);
    }
    case T_DECIMAL:
    case T_MONEY:
    case T_SMALLMONEY: return encodeDecimal(v, t);
    default: return v.s;
    }
}

// A parameter's data as the managed side sends it (DESIGN.md, "Values across the boundary").
Val parameterValue(int type, const void *data, int size)
{
    Val v;
    if (!data)
        return v;
    switch (type) {
    case T_SMALLINT: return I(*static_cast<const int16_t *>(data));
    case T_INT: return I(*static_cast<const int32_t *>(data));
    case T_LONG:
    case T_BIGINT: return I(*static_cast<const int64_t *>(data));
    case T_BIT: return I(*static_cast<const char *>(data) != 0);
    case T_FLOAT:
    case T_DOUBLE:
    case T_DATETIME:
        v.t = SQLITE_FLOAT;
        v.d = (type == T_FLOAT) ? *static_cast<const float *>(data) : *static_cast<const double *>(data);
        return v;
    case T_BLOB:
    case T_GUID:
        v.t = SQLITE_BLOB;
        v.s.assign(static_cast<const char *>(data), size);
        return v;
    case T_NVARCHAR:
    case T_NTEXT: return S(utf8(static_cast<const char16_t *>(data)));
    default: return S(static_cast<const char *>(data));
    }
}

// ---- statements -----------------------------------------------------------------------------

struct Stmt {
    sqlite3_stmt *p = nullptr;
    Stmt(sqlite3 *db, const std::string &sql)
    {
        if (sqlite3_prepare_v2(db, sql.c_str(), -1, &p, nullptr) != SQLITE_OK)
            fail(sqlite3_errmsg(db));
    }
    ~Stmt() { sqlite3_finalize(p); }
    operator sqlite3_stmt *() const { return p; }
};

int step(sqlite3_stmt *st)
{
    int rc = sqlite3_step(st);
    if (rc != SQLITE_ROW && rc != SQLITE_DONE)
        fail(sqlite3_errmsg(sqlite3_db_handle(st)));
    return rc;
}

void insert(sqlite3_stmt *st, std::initializer_list<Val> values)
{
    int k = 1;
    for (const Val &v : values)
        bind(st, k++, v);
    step(st);
    sqlite3_reset(st);
}

std::string text(sqlite3_stmt *st, int c)
{
    const unsigned char *s = sqlite3_column_text(st, c);
    return s ? reinterpret_cast<const char *>(s) : "";
}

bool identChar(char c) { return isalnum(static_cast<unsigned char>(c)) || c == '_' || c == '$' || (c & 0x80); }

bool isQuote(char c) { return c == '\'' || c == '"' || c == '`' || c == '['; }

// The index after the quoted text that starts at i; a doubled quote stands for itself.
size_t skipQuoted(const std::string &s, size_t i)
{
    char q = (s[i] == '[') ? ']' : s[i];
    for (size_t j = i + 1; j < s.size(); j++) {
        if (s[j] != q)
            continue;
        if (q != ']' && j + 1 < s.size() && s[j + 1] == q)
            j++;
        else
            return j + 1;
    }
    return s.size();
}

size_t wordEnd(const std::string &s, size_t i)
{
    while (i < s.size() && identChar(s[i]))
        i++;
    return i;
}

bool wordAt(const std::string &s, size_t i, const char *w)
{
    size_t n = strlen(w);
    return (i == 0 || !identChar(s[i - 1])) && strncasecmp(s.c_str() + i, w, n) == 0 && wordEnd(s, i) == i + n;
}

bool blank(const char *s)
{
    while (*s && isspace(static_cast<unsigned char>(*s)))
        s++;
    return *s == 0;
}

// The first table of the FROM clause: its alias, else its name.
std::string firstTable(const std::string &s)
{
    static const char *const keywords[] = {"join", "inner", "left", "right", "full", "cross", "natural",
                                           "where", "group", "order", "limit", "on", "union", "having"};
    for (size_t i = 0; i < s.size();) {
        if (isQuote(s[i])) {
            i = skipQuoted(s, i);
            continue;
        }
        if (!wordAt(s, i, "from")) {
            i = identChar(s[i]) ? wordEnd(s, i) : i + 1;
            continue;
        }
        std::string name;
        size_t p = s.find_first_not_of(" \t\r\n", i + 4);
        while (p < s.size()) {
            size_t e = isQuote(s[p]) ? skipQuoted(s, p) : wordEnd(s, p);
            name = s.substr(p, e - p);
            p = e;
            if (p >= s.size() || s[p] != '.')
                break;
            p++;
        }
        p = s.find_first_not_of(" \t\r\n", p);
        if (p != std::string::npos && wordAt(s, p, "as"))
            p = s.find_first_not_of(" \t\r\n", p + 2);
        if (p != std::string::npos && identChar(s[p])) {
            std::string alias = s.substr(p, wordEnd(s, p) - p);
            if (std::none_of(std::begin(keywords), std::end(keywords), [&](const char *k) { return ieq(alias, k); }))
                return alias;
        }
        return name;
    }
    return std::string();
}

// Binds every unqualified use of an ambiguous column to the given table.
std::string qualify(const std::string &s, const std::string &col, const std::string &table)
{
    std::string o;
    for (size_t i = 0; i < s.size();) {
        size_t j = isQuote(s[i]) ? skipQuoted(s, i) : identChar(s[i]) ? wordEnd(s, i) : i + 1;
        if (j - i == col.size() && strncasecmp(&s[i], col.c_str(), col.size()) == 0 && (i == 0 || s[i - 1] != '.') &&
            (j >= s.size() || s[j] != '.'))
            o += table + ".";
        o.append(s, i, j - i);
        i = j;
    }
    return o;
}

// ---- recordsets -----------------------------------------------------------------------------

struct Recordset;

struct Field {
    ustr name;
    int id = 0;
    TypeInfo type;
    unsigned char vmask = 0;
    long long table = -1;
    const Recordset *rs = nullptr;
    size_t index = 0;
};

struct Recordset {
    std::vector<Field> fields;
    std::vector<std::vector<std::string>> rows;
    size_t cur = 0;
    unsigned count = 0;
    long long affected = 0;
    char allow = 0;
    unsigned short priority = 0;
    unsigned quants[4] = {0, 0, 0, 0};
    unsigned mempages = 0, diskpages = 0;
    double cpu = 0;
};

const std::string &cell(const Field *f)
{
    static const std::string none;
    return (f->rs->cur < f->rs->rows.size()) ? f->rs->rows[f->rs->cur][f->index] : none;
}

struct Var {
    TypeInfo type;
    Val value;
    bool set = false;
};

typedef std::map<std::string, Var, CaseLess> Vars;

struct Param {
    std::string name;
    int direction;
    Val value;
};

struct Column {
    std::string name, decl, dflt;
    bool notnull;
    int pk;
};

struct TableMeta {
    long long id = -1;
    std::vector<Column> cols;
    int npk = 0;
};

TypeInfo columnType(const TableMeta &m, size_t i)
{
    TypeInfo t = declaredType(m.cols[i].decl);
    // A rowid alias (INTEGER PRIMARY KEY) is the auto-numbered Long.
    if (m.cols[i].pk && m.npk == 1 && ieq(m.cols[i].decl, "integer"))
        t.type = T_LONG;
    return t;
}

struct EmbState {
    std::string folder;
    int maxConnections, pages;
    int connections = 0;
};

// ---- connections ----------------------------------------------------------------------------

struct Conn {
    std::string folder, catalog, username;
    std::shared_ptr<EmbState> emb;
    std::map<std::string, std::string> schemas;  // catalog name -> SQLite schema name
    sqlite3 *db = nullptr;
    int sock = -1;
    unsigned short priority = 0;
    int timeoutMs = 5000, language = 1;
    bool connected = false, beginPending = false;

    ~Conn() { close(); }

    void close()
    {
        if (db)
            sqlite3_close_v2(db);
        db = nullptr;
        if (sock >= 0)
            ::close(sock);
        sock = -1;
        if (emb && connected)
            emb->connections--;
        emb.reset();
        connected = beginPending = false;
        schemas.clear();
        catalog.clear();
    }

    void exec(const std::string &sql)
    {
        char *err = nullptr;
        if (sqlite3_exec(db, sql.c_str(), nullptr, nullptr, &err) != SQLITE_OK) {
            std::string msg = err ? err : sqlite3_errmsg(db);
            sqlite3_free(err);
            fail(msg);
        }
    }

    void requireDb()
    {
        if (!connected)
            fail("The connection is not open.");
        if (!db)
            fail("No database is selected.");
    }

    void connectServer(const std::string &host, int port, unsigned short prio)
    {
        addrinfo hints = {}, *res = nullptr;
        hints.ai_socktype = SOCK_STREAM;
        if (getaddrinfo(host.c_str(), std::to_string(port).c_str(), &hints, &res) != 0)
            fail("Unknown host " + host + ".");
        int fd = -1, err = 0;
        for (addrinfo *a = res; a && fd < 0; a = a->ai_next) {
            fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
            if (fd >= 0 && connect(fd, a->ai_addr, a->ai_addrlen) != 0) {
                err = errno;
                ::close(fd);
                fd = -1;
            }
        }
        freeaddrinfo(res);
        if (fd < 0)
            fail("Cannot connect to " + host + ":" + std::to_string(port) + ": " + strerror(err));
        std::string line;
        char c;
        while (read(fd, &c, 1) == 1 && c != '\n')
            line += c;
        if (line.empty()) {
            ::close(fd);
            fail("The server at " + host + " sent no greeting.");
        }
        close();
        sock = fd;
        folder = line;
        priority = prio;
        connected = true;
    }

    int catalogId(const std::string &schema)
    {
        Stmt st(db, "PRAGMA " + quote(schema) + ".user_version");
        step(st);
        return sqlite3_column_int(st, 0);
    }

    // Opens the named catalog as SQLite's main schema and attaches the folder's other catalogs.
    void setDatabase(unsigned short prio, const std::string &database, const std::string &user)
    {
        if (!connected)
            fail("The connection is not open.");
        std::string name = database.empty() ? "main" : database;
        priority = prio;
        username = user;
        if (db && name != catalog) {
            if (!sqlite3_get_autocommit(db))
                fail("The database cannot be changed inside a transaction.");
            sqlite3_close_v2(db);
            db = nullptr;
        }
        if (!db) {
            if (sqlite3_open_v2((folder + "/" + name + ".db").c_str(), &db, SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, nullptr) != SQLITE_OK) {
                std::string msg = sqlite3_errmsg(db);
                sqlite3_close(db);
                db = nullptr;
                fail(msg);
            }
            catalog = name;
            schemas.clear();
            schemas[name] = "main";
            sqlite3_busy_timeout(db, timeoutMs);
            if (emb)
                exec("PRAGMA cache_size=" + std::to_string(emb->pages));
            exec("ATTACH ':memory:' AS system");
        }
        if (sqlite3_get_autocommit(db))
            attachCatalogs();
        if (beginPending) {
            beginPending = false;
            exec("BEGIN");
        }
    }

    void attachCatalogs()
    {
        DIR *dir = opendir(folder.c_str());
        if (!dir)
            fail("Cannot read the database folder " + folder + ".");
        std::vector<std::string> names;
        while (dirent *e = readdir(dir)) {
            std::string n = e->d_name;
            if (n.size() > 3 && n.compare(n.size() - 3, 3, ".db") == 0)
                names.push_back(n.substr(0, n.size() - 3));
        }
        closedir(dir);
        std::sort(names.begin(), names.end());
        for (const std::string &n : names) {
            if (schemas.count(n))
                continue;
            std::string alias = (n == "main" || n == "temp" || n == "system") ? n + "_catalog" : n;
            Stmt st(db, "ATTACH ? AS " + quote(alias));
            bind(st, 1, S(folder + "/" + n + ".db"));
            step(st);
            schemas[n] = alias;
        }
        // A catalog keeps the id it is first given, in its user_version.
        int last = 0;
        for (auto &s : schemas)
            last = std::max(last, catalogId(s.second));
        for (auto &s : schemas)
            if (catalogId(s.second) == 0)
                exec("PRAGMA " + quote(s.second) + ".user_version=" + std::to_string(++last));
    }

    void transaction(const std::string &word)
    {
        if (!connected)
            fail("The connection is not open.");
        // Before the first command no catalog is open, so BEGIN waits for SetDatabase.
        if (word == "BEGIN" && !db)
            beginPending = true;
        else if (word != "BEGIN" && beginPending)
            beginPending = false;
        else if (!db)
            fail("No transaction is active.");
        else
            exec(word);
    }

    // The provider's own SQL: [catalog.table], CONVERT(x, TYPE), and default or unique after a dot.
    std::string rewrite(const std::string &s)
    {
        std::string o;
        for (size_t i = 0; i < s.size();) {
            size_t j = i + 1;
            if (s[i] == '[') {
                j = skipQuoted(s, i);
                std::string name = s.substr(i + 1, j - i - 2);
                size_t dot = name.find('.');
                if (dot != std::string::npos) {
                    auto it = schemas.find(name.substr(0, dot));
                    o += quote(it != schemas.end() ? it->second : name.substr(0, dot)) + "." + quote(name.substr(dot + 1));
                    i = j;
                    continue;
                }
            } else if (isQuote(s[i])) {
                j = skipQuoted(s, i);
            } else if (s.compare(i, 2, "--") == 0) {
                j = std::min(s.find('\n', i), s.size());
            } else if (s[i] == '.' && (wordAt(s, i + 1, "default") || wordAt(s, i + 1, "unique"))) {
                j = wordEnd(s, i + 1);
                o += ".\"" + s.substr(i + 1, j - i - 1) + "\"";
                i = j;
                continue;
            } else if (identChar(s[i])) {
                j = wordEnd(s, i);
                size_t open = s.find_first_not_of(" \t\r\n", j);
                if (j - i == 7 && strncasecmp(&s[i], "convert", 7) == 0 && open != std::string::npos && s[open] == '(') {
                    size_t comma = std::string::npos, k = open + 1;
                    for (int depth = 0; k < s.size(); k++) {
                        if (isQuote(s[k]))
                            k = skipQuoted(s, k) - 1;
                        else if (s[k] == '(')
                            depth++;
                        else if (s[k] == ')' && depth-- == 0)
                            break;
                        else if (s[k] == ',' && depth == 0)
                            comma = k;
                    }
                    if (comma != std::string::npos && k < s.size()) {
                        o += "CAST(" + rewrite(s.substr(open + 1, comma - open - 1)) + " AS " + s.substr(comma + 1, k - comma - 1) + ")";
                        i = k + 1;
                        continue;
                    }
                }
            }
            o.append(s, i, j - i);
            i = j;
        }
        return o;
    }

    TableMeta tableMeta(const std::string &schema, const std::string &table)
    {
        TableMeta m;
        if (schema == "system") {
            for (size_t k = 0; k < 5; k++)
                if (table == SYSTEM_TABLES[k])
                    m.id = k + 1;
        } else {
            Stmt st(db, "SELECT rowid FROM " + quote(schema) + ".sqlite_master WHERE type='table' AND name=?");
            bind(st, 1, S(table));
            if (step(st) == SQLITE_ROW)
                m.id = 1000LL * catalogId(schema) + sqlite3_column_int64(st, 0);
        }
        Stmt info(db, "PRAGMA " + quote(schema) + ".table_info(" + quote(table) + ")");
        while (step(info) == SQLITE_ROW) {
            m.cols.push_back({text(info, 1), text(info, 2), text(info, 4), sqlite3_column_int(info, 3) != 0, sqlite3_column_int(info, 5)});
            m.npk += m.cols.back().pk > 0;
        }
        return m;
    }

    int columnIndex(const TableMeta &m, const std::string &name)
    {
        for (size_t i = 0; i < m.cols.size(); i++)
            if (ieq(m.cols[i].name, name.c_str()))
                return i;
        return -1;
    }

    void createProcedure(const std::string &name, const std::string &body)
    {
        exec(std::string("CREATE TABLE IF NOT EXISTS main.") + PROCEDURES + "(name nvarchar PRIMARY KEY, body ntext)");
        Stmt st(db, std::string("INSERT INTO main.") + PROCEDURES + " VALUES(?,?)");
        bind(st, 1, S(name));
        bind(st, 2, S(body));
        step(st);
    }

    std::string procedure(const std::string &name)
    {
        requireDb();
        sqlite3_stmt *st = nullptr;
        std::string body;
        if (sqlite3_prepare_v2(db, (std::string("SELECT body FROM main.") + PROCEDURES + " WHERE name=?").c_str(), -1, &st, nullptr) == SQLITE_OK) {
            bind(st, 1, S(name));
            if (sqlite3_step(st) == SQLITE_ROW)
                body = text(st, 0);
        }
        sqlite3_finalize(st);
        if (body.empty())
            fail("Procedure " + name + " does not exist.");
        return body;
    }

    void rebuildSystem();
    void run(const std::string &batch, Vars &vars, const std::vector<Param> *params, Recordset *rs);
    void describe(sqlite3_stmt *st, const std::vector<std::vector<Val>> &rows, Recordset *rs);
};

// A procedure's parameters: the @names of its body that it does not declare.
std::vector<std::string> procedureParameters(const std::string &body)
{
    static const std::regex declare(R"(^\s*DECLARE\s+@(\w+))", std::regex::icase);
    std::vector<std::string> declared, used;
    for (size_t p = 0; p < body.size();) {
        size_t e = std::min(body.find('\n', p), body.size());
        std::string line = body.substr(p, e - p);
        std::smatch m;
        if (std::regex_search(line, m, declare))
            declared.push_back(m[1]);
        for (size_t i = 0; i < line.size(); i++) {
            if (isQuote(line[i])) {
                i = skipQuoted(line, i) - 1;
            } else if (line[i] == '@') {
                std::string name = line.substr(i + 1, wordEnd(line, i + 1) - i - 1);
                if (!name.empty() && std::find(used.begin(), used.end(), name) == used.end())
                    used.push_back(name);
            }
        }
        p = e + 1;
    }
    for (const std::string &d : declared)
        used.erase(std::remove(used.begin(), used.end(), d), used.end());
    return used;
}

void Conn::rebuildSystem()
{
    exec("CREATE TABLE IF NOT EXISTS system.syscatalogs(id int, name nvarchar);"
         "CREATE TABLE IF NOT EXISTS system.systables(id bigint, name nvarchar, catalog_id int, data_provider_id int, creation_stamp_id bigint);"
         "CREATE TABLE IF NOT EXISTS system.syscolumns(id int, table_id bigint, name nvarchar, position int, type int, nullable smallint, \"default\" nvarchar, default_func int, comment nvarchar);"
         "CREATE TABLE IF NOT EXISTS system.sysindexes(id int, table_id bigint, name nvarchar, keys nvarchar, \"unique\" smallint, ref_table_id bigint);"
         "CREATE TABLE IF NOT EXISTS system.sysprocedures(proc_id bigint, name nvarchar, catalog_id int);"
         "DELETE FROM system.syscatalogs; DELETE FROM system.systables; DELETE FROM system.syscolumns;"
         "DELETE FROM system.sysindexes; DELETE FROM system.sysprocedures;");
    Stmt cat(db, "INSERT INTO system.syscatalogs VALUES(?,?)");
    Stmt tab(db, "INSERT INTO system.systables VALUES(?,?,?,?,?)");
    Stmt col(db, "INSERT INTO system.syscolumns VALUES(?,?,?,?,?,?,?,-1,'')");
    Stmt idx(db, "INSERT INTO system.sysindexes VALUES(?,?,?,?,?,?)");
    Stmt proc(db, "INSERT INTO system.sysprocedures VALUES(?,?,?)");
    for (int k = 0; k < 5; k++)
        insert(tab, {I(k + 1), S(SYSTEM_TABLES[k]), I(0), I(3), I(k + 1)});
    for (auto &s : schemas) {
        const std::string &schema = s.second;
        int cid = catalogId(schema);
        insert(cat, {I(cid), S(s.first)});
        Stmt tables(db, "SELECT name FROM " + quote(schema) + ".sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite!_%' ESCAPE '!'");
        while (step(tables) == SQLITE_ROW) {
            std::string t = text(tables, 0);
            TableMeta m = tableMeta(schema, t);
            insert(tab, {I(m.id), S(t), I(cid), I(t == PROCEDURES ? 3 : 0), I(m.id)});
            std::string keys;
            for (size_t i = 0; i < m.cols.size(); i++)
                insert(col, {I(i), I(m.id), S(m.cols[i].name), I(i), I(columnType(m, i).type), I(!m.cols[i].notnull), S(m.cols[i].dflt)});
            for (int seq = 1; seq <= m.npk; seq++)
                for (size_t i = 0; i < m.cols.size(); i++)
                    if (m.cols[i].pk == seq)
                        keys += std::to_string(i) + "|";
            // Index 0 is the primary key, or a heap marker for a table without one.
            insert(idx, {I(0), I(m.id), S(m.npk ? "PK_" + t : "HEAP_TABLE_TYPE"), S(keys), I(m.npk != 0), I(-1)});
            int next = 1;
            Stmt list(db, "PRAGMA " + quote(schema) + ".index_list(" + quote(t) + ")");
            while (step(list) == SQLITE_ROW) {
                if (text(list, 3) == "pk")
                    continue;
                keys.clear();
                Stmt info(db, "PRAGMA " + quote(schema) + ".index_info(" + quote(text(list, 1)) + ")");
                while (step(info) == SQLITE_ROW)
                    keys += text(info, 1) + "|";
                insert(idx, {I(next++), I(m.id), S(text(list, 1)), S(keys), I(sqlite3_column_int(list, 2)), I(-1)});
            }
            Stmt fks(db, "PRAGMA " + quote(schema) + ".foreign_key_list(" + quote(t) + ")");
            int fk = -1;
            std::string ref;
            keys.clear();
            for (bool row = step(fks) == SQLITE_ROW;; row = step(fks) == SQLITE_ROW) {
                if (fk >= 0 && (!row || sqlite3_column_int(fks, 0) != fk))
                    insert(idx, {I(next++), I(m.id), S("FK_" + t + "_" + std::to_string(fk)), S(keys), I(0), I(tableMeta(schema, ref).id)});
                if (!row)
                    break;
                if (sqlite3_column_int(fks, 0) != fk)
                    keys.clear();
                fk = sqlite3_column_int(fks, 0);
                ref = text(fks, 2);
                keys += std::to_string(columnIndex(m, text(fks, 3))) + "|";
            }
        }
        sqlite3_stmt *procs = nullptr;
        if (sqlite3_prepare_v2(db, ("SELECT rowid, name, body FROM " + quote(schema) + "." + PROCEDURES).c_str(), -1, &procs, nullptr) == SQLITE_OK) {
            while (step(procs) == SQLITE_ROW) {
                // Procedure ids are negative, so their parameters never meet a table's columns.
                long long pid = -(1000LL * cid + sqlite3_column_int64(procs, 0));
                insert(proc, {I(pid), S(text(procs, 1)), I(cid)});
                std::vector<std::string> names = procedureParameters(text(procs, 2));
                for (size_t i = 0; i < names.size(); i++)
                    insert(col, {I(i), I(pid), S(names[i]), I(i), I(T_NULL), I(1), S("")});
            }
        }
        sqlite3_finalize(procs);
    }
}

// Field descriptions of a result: its type from the declared type, ids from its table column.
void Conn::describe(sqlite3_stmt *st, const std::vector<std::vector<Val>> &rows, Recordset *rs)
{
    rs->fields.clear();
    rs->allow = 0;
    std::map<std::pair<std::string, std::string>, TableMeta> tables;
    for (int c = 0; c < sqlite3_column_count(st); c++) {
        Field f;
        f.name = utf16(sqlite3_column_name(st, c));
        f.id = c;
        f.index = c;
        f.rs = rs;
        const char *schema = sqlite3_column_database_name(st, c), *table = sqlite3_column_table_name(st, c);
        const char *decl = sqlite3_column_decltype(st, c);
        f.type = declaredType(decl ? decl : "");
        if (table) {
            auto key = std::make_pair(std::string(schema), std::string(table));
            if (!tables.count(key))
                tables[key] = tableMeta(schema, table);
            const TableMeta &m = tables[key];
            int i = columnIndex(m, sqlite3_column_origin_name(st, c));
            if (i >= 0) {
                f.id = i;
                f.table = m.id;
                f.type = columnType(m, i);
                f.vmask = m.cols[i].pk ? 4 : 0;
                if (m.id >= 20)
                    rs->allow = 1;
            }
        }
        for (size_t r = 0; r < rows.size() && !f.type.type; r++)
            f.type.type = valueType(rows[r][c]);
        if (!f.type.type)
            f.type.type = T_NULL;
        rs->fields.push_back(f);
    }
    rs->rows.clear();
    for (const std::vector<Val> &row : rows) {
        rs->rows.emplace_back();
        for (size_t c = 0; c < row.size(); c++)
            rs->rows.back().push_back(encode(db, row[c], rs->fields[c].type));
    }
}

enum { I_SQL, I_DECLARE, I_SCOPE_IDENTITY, I_LAST_ROW };

struct Item {
    int kind;
    std::string sql, name, arg;
};

// Splits a batch at its DECLARE and SET lines; the SQL between them stays whole.
std::vector<Item> parseBatch(const std::string &batch)
{
    static const std::regex declare(R"(^\s*DECLARE\s+@(\w+)\s+(.*?)\s*;?\s*$)", std::regex::icase);
    static const std::regex set(R"(^\s*SET\s+@(\w+)\s*=\s*(?:(scope_identity)\s*\(\s*\)|last_row\s*\((.*)\))\s*;?\s*$)", std::regex::icase);
    std::vector<Item> items(1, Item{I_SQL, "", "", ""});
    for (size_t p = 0; p <= batch.size();) {
        size_t e = std::min(batch.find('\n', p), batch.size());
        std::string line = batch.substr(p, e - p);
        std::smatch m;
        if (std::regex_match(line, m, declare))
            items.push_back(Item{I_DECLARE, "", m[1], m[2]});
        else if (std::regex_match(line, m, set))
            items.push_back(Item{m[2].matched ? I_SCOPE_IDENTITY : I_LAST_ROW, "", m[1], m[3]});
        else if (items.back().kind == I_SQL)
            items.back().sql += line + "\n";
        else if (!blank(line.c_str()))
            items.push_back(Item{I_SQL, line + "\n", "", ""});
        p = e + 1;
    }
    return items;
}

void Conn::run(const std::string &batch, Vars &vars, const std::vector<Param> *params, Recordset *rs)
{
    requireDb();
    clock_t start = clock();
    Recordset scratch;
    if (!rs)
        rs = &scratch;
    *rs = Recordset();

    size_t p = 0;
    auto word = [&]() {
        size_t b = std::min(batch.find_first_not_of(" \t\r\n", p), batch.size());
        p = std::min(batch.find_first_of(" \t\r\n", b), batch.size());
        return batch.substr(b, p - b);
    };
    if (ieq(word(), "create") && ieq(word(), "procedure")) {
        std::string name = word();
        if (!ieq(word(), "as"))
            fail("CREATE PROCEDURE takes a name, AS and a body.");
        createProcedure(name, batch.substr(p));
        return;
    }
    if (strcasestr(batch.c_str(), "system."))
        rebuildSystem();

    std::vector<Item> items = parseBatch(batch);
    int changes = sqlite3_total_changes(db);
    std::vector<Val> lastRow;
    for (size_t k = 0; k < items.size(); k++) {
        const Item &item = items[k];
        if (item.kind == I_DECLARE) {
            vars[item.name] = Var{declaredType(item.arg), Val(), false};
            continue;
        }
        if (item.kind != I_SQL) {
            Var &var = vars[item.name];
            if (item.kind == I_SCOPE_IDENTITY) {
                var.value = I(sqlite3_last_insert_rowid(db));
                var.set = true;
            } else {
                // The columns that the SET lines after a statement read come back through RETURNING.
                size_t c = 0;
                for (size_t m = k; m > 0 && items[m - 1].kind != I_SQL; m--)
                    c += items[m - 1].kind == I_LAST_ROW;
                if (!lastRow.empty()) {
                    var.value = lastRow[c];
                    var.set = true;
                }
            }
            continue;
        }
        std::vector<std::string> returning;
        for (size_t m = k + 1; m < items.size() && items[m].kind != I_SQL; m++)
            if (items[m].kind == I_LAST_ROW)
                returning.push_back(items[m].arg);
        lastRow.clear();
        std::string sql = rewrite(item.sql);
        const char *tail = sql.c_str();
        std::string qualified;
        while (!blank(tail)) {
            sqlite3_stmt *st = nullptr;
            const char *next = nullptr;
            if (sqlite3_prepare_v2(db, tail, -1, &st, &next) != SQLITE_OK) {
                std::string msg = sqlite3_errmsg(db);
                const char *ambiguous = "ambiguous column name: ";
                if (msg.compare(0, strlen(ambiguous), ambiguous) != 0 || qualified == msg)
                    fail(msg);
                qualified = msg;
                sql = qualify(tail, msg.substr(strlen(ambiguous)), firstTable(tail));
                tail = sql.c_str();
                continue;
            }
            if (!st)
                break;
            std::string text = sqlite3_sql(st);
            bool reads = blank(next) && !returning.empty() &&
                         (wordAt(text, text.find_first_not_of(" \t\r\n"), "insert") || wordAt(text, text.find_first_not_of(" \t\r\n"), "update"));
            if (reads) {
                sqlite3_finalize(st);
                text.erase(text.find_last_not_of(" \t\r\n;") + 1);
                for (size_t r = 0; r < returning.size(); r++)
                    text += (r ? ", " : " RETURNING ") + quote(returning[r]);
                if (sqlite3_prepare_v2(db, text.c_str(), -1, &st, nullptr) != SQLITE_OK)
                    fail(sqlite3_errmsg(db));
            }
            for (int b = 1; b <= sqlite3_bind_parameter_count(st); b++) {
                const char *n = sqlite3_bind_parameter_name(st, b);
                if (!n)
                    continue;
                auto var = vars.find(n + 1);
                if (var != vars.end() && var->second.set)
                    bind(st, b, var->second.value);
                else if (params)
                    for (const Param &param : *params)
                        if (ieq(param.name, n + 1))
                            bind(st, b, param.value);
            }
            std::vector<std::vector<Val>> rows;
            try {
                while (step(st) == SQLITE_ROW) {
                    rows.emplace_back();
                    for (int c = 0; c < sqlite3_column_count(st); c++)
                        rows.back().push_back(column(st, c));
                }
                const int counters[4] = {SQLITE_STMTSTATUS_VM_STEP, SQLITE_STMTSTATUS_FULLSCAN_STEP, SQLITE_STMTSTATUS_SORT, SQLITE_STMTSTATUS_AUTOINDEX};
                for (int q = 0; q < 4; q++)
                    rs->quants[q] += sqlite3_stmt_status(st, counters[q], 0);
                if (reads && !rows.empty())
                    lastRow = rows.back();
                else if (!reads && sqlite3_column_count(st) > 0) {
                    describe(st, rows, rs);
                    rs->count = 1;
                }
            } catch (...) {
                sqlite3_finalize(st);
                throw;
            }
            sqlite3_finalize(st);
            tail = next;
        }
    }

    int cur = 0, high = 0;
    sqlite3_db_status(db, SQLITE_DBSTATUS_CACHE_USED, &cur, &high, 0);
    Stmt pageSize(db, "PRAGMA page_size"), pageCount(db, "PRAGMA page_count");
    step(pageSize);
    step(pageCount);
    rs->affected = sqlite3_total_changes(db) - changes;
    rs->priority = priority;
    rs->mempages = cur / std::max(1, sqlite3_column_int(pageSize, 0));
    rs->diskpages = sqlite3_column_int(pageCount, 0);
    rs->cpu = double(clock() - start) / CLOCKS_PER_SEC;
}

// ---- commands, embedded databases, bulk transfer ----------------------------------------------

struct Command {
    Conn *conn = nullptr;
    std::string sql;
    std::vector<Param> params;
    Vars vars;

    void prepare(Conn *c, const std::string &text)
    {
        conn = c;
        sql = text;
        params.clear();
    }

    void run(Recordset *rs)
    {
        if (!conn)
            fail("The command is not prepared.");
        vars.clear();
        conn->run(sql, vars, &params, rs);
    }
};

struct Embedded {
    std::shared_ptr<EmbState> state;
    int lock = -1;

    ~Embedded() { close(); }

    // The folder must exist; a shared open takes a shared lock on it, an in-process one an
    // exclusive lock, so another process cannot open it meanwhile.
    void open(const std::string &folder, int pages, int connections, int mode)
    {
        if (state)
            fail("The database is already open.");
        int fd = ::open(folder.c_str(), O_RDONLY | O_DIRECTORY);
        if (fd < 0)
            fail("Cannot open the database " + folder + ": " + strerror(errno));
        if (flock(fd, mode | LOCK_NB) != 0) {
            ::close(fd);
            fail("The database " + folder + " is locked by another process.");
        }
        lock = fd;
        state = std::make_shared<EmbState>(EmbState{folder, connections, pages});
    }

    void connect(Conn *c)
    {
        if (!state)
            fail("The database is not open.");
        if (state->connections >= state->maxConnections)
            fail("The database allows no more than " + std::to_string(state->maxConnections) + " connections.");
        c->close();
        c->folder = state->folder;
        c->emb = state;
        c->connected = true;
        state->connections++;
    }

    void close()
    {
        state.reset();
        if (lock >= 0)
            ::close(lock);
        lock = -1;
    }
};

typedef void (*Progress)(const int &, const int &);

void checkFormat(Conn *c, const std::string &format)
{
    if (!ieq(format, "csv"))
        fail("Unsupported format " + format + ".");
    c->requireDb();
}

std::string csvField(const std::string &s, bool text)
{
    if (text && (s.empty() || s.find_first_of(",\"\r\n") != std::string::npos)) {
        std::string q = "\"";
        for (char c : s)
            q += (c == '"') ? std::string("\"\"") : std::string(1, c);
        return q + "\"";
    }
    return s;
}

struct CsvField {
    std::string text;
    bool null;
};

// One record of RFC 4180 CSV; an empty unquoted field is NULL.
std::vector<CsvField> csvRecord(const std::string &d, size_t &p)
{
    std::vector<CsvField> r;
    for (;;) {
        CsvField f{"", true};
        if (p < d.size() && d[p] == '"') {
            f.null = false;
            for (p++; p < d.size(); p++) {
                if (d[p] != '"')
                    f.text += d[p];
                else if (p + 1 < d.size() && d[p + 1] == '"')
                    f.text += d[++p];
                else {
                    p++;
                    break;
                }
            }
        }
        for (; p < d.size() && d[p] != ',' && d[p] != '\r' && d[p] != '\n'; p++) {
            f.text += d[p];
            f.null = false;
        }
        r.push_back(f);
        if (p < d.size() && d[p] == ',') {
            p++;
            continue;
        }
        if (p < d.size() && d[p] == '\r')
            p++;
        if (p < d.size() && d[p] == '\n')
            p++;
        return r;
    }
}

void exportTable(Conn *c, const std::string &table, const std::string &file, const std::string &format, Progress progress)
{
    checkFormat(c, format);
    Stmt st(c->db, c->rewrite("SELECT * FROM " + table));
    std::string out;
    for (int k = 0; k < sqlite3_column_count(st); k++)
        out += (k ? "," : "") + csvField(sqlite3_column_name(st, k), true);
    out += "\r\n";
    while (step(st) == SQLITE_ROW) {
        for (int k = 0; k < sqlite3_column_count(st); k++) {
            Val v = column(st, k);
            out += (k ? "," : "") + (v.t == SQLITE_NULL ? "" : csvField(asText(v), v.t == SQLITE_TEXT || v.t == SQLITE_BLOB));
        }
        out += "\r\n";
    }
    std::ofstream f(file, std::ios::binary);
    if (!(f << out))
        fail("Cannot write the file " + file + ".");
    if (progress)
        progress(out.size(), out.size());
}

void importTable(Conn *c, const std::string &table, const std::string &file, const std::string &format, Progress progress)
{
    checkFormat(c, format);
    std::ifstream f(file, std::ios::binary);
    if (!f)
        fail("Cannot open the file " + file + ".");
    std::string data((std::istreambuf_iterator<char>(f)), std::istreambuf_iterator<char>());
    size_t p = 0;
    std::vector<CsvField> header = csvRecord(data, p);
    std::string names, marks;
    for (size_t k = 0; k < header.size(); k++) {
        names += (k ? "," : "") + quote(header[k].text);
        marks += k ? ",?" : "?";
    }
    Stmt st(c->db, c->rewrite("INSERT INTO " + table + " (" + names + ") VALUES (" + marks + ")"));
    bool own = sqlite3_get_autocommit(c->db);
    if (own)
        c->exec("BEGIN");
    try {
        while (p < data.size()) {
            std::vector<CsvField> record = csvRecord(data, p);
            if (record.size() == 1 && record[0].null)
                continue;
            for (size_t k = 0; k < header.size(); k++)
                bind(st, k + 1, (k < record.size() && !record[k].null) ? S(record[k].text) : Val());
            step(st);
            sqlite3_reset(st);
            if (progress)
                progress(p, data.size());
        }
    } catch (...) {
        if (own)
            sqlite3_exec(c->db, "ROLLBACK", nullptr, nullptr, nullptr);
        throw;
    }
    if (own)
        c->exec("COMMIT");
}

struct Bulk {
    char unused;
};

} // namespace

#define EXPORT extern "C" __attribute__((visibility("default")))

EXPORT void _node_exception_SetExceptionHandler(char16_t *msg) { handler = msg; }

// CConnection
EXPORT int CConnection_get_class_size() { return sizeof(Conn); }
EXPORT void CConnection_ctor(Conn *c) { new (c) Conn(); }
EXPORT void CConnection_dtor(Conn *c) { c->~Conn(); }
EXPORT void CConnection_Close(Conn *c) { c->close(); }
EXPORT void CConnection_Cancel(Conn *c)
{
    if (c->db)
        sqlite3_interrupt(c->db);
}
EXPORT void CConnection_Version(Conn *, char *buf, int len) { snprintf(buf, len, "ObbetecDB stand-in (SQLite %s)", sqlite3_libversion()); }
EXPORT void CConnection_ConnectServer(Conn *c, const char16_t *host, int port, unsigned short priority, int)
{
    guarded([&] { c->connectServer(utf8(host), port, priority); });
}
EXPORT void CConnection_SetDatabase(Conn *c, unsigned short priority, const char16_t *database, const char16_t *username, const char16_t *)
{
    guarded([&] { c->setDatabase(priority, utf8(database), utf8(username)); });
}
EXPORT void CConnection_GetDatabase(Conn *c, char16_t *database, char16_t *username)
{
    copy16(database, utf16(c->catalog), 64);
    copy16(username, utf16(c->username), 64);
}
EXPORT void CConnection_SetLanguage(Conn *c, int language) { c->language = language; }
EXPORT void CConnection_SetTimeout(Conn *c, int seconds)
{
    c->timeoutMs = seconds * 1000;
    if (c->db)
        sqlite3_busy_timeout(c->db, c->timeoutMs);
}
EXPORT void CConnection_BeginTransaction(Conn *c, int) { guarded([&] { c->transaction("BEGIN"); }); }
EXPORT void CConnection_CommitTransaction(Conn *c) { guarded([&] { c->transaction("COMMIT"); }); }
EXPORT void CConnection_AbortTransaction(Conn *c) { guarded([&] { c->transaction("ROLLBACK"); }); }
EXPORT void CConnection_Execute(Conn *c, const char16_t *sql, unsigned char *, int)
{
    guarded([&] {
        Vars vars;
        c->run(utf8(sql), vars, nullptr, nullptr);
    });
}
EXPORT void CConnection_ShowDQL(Conn *c, const char16_t *sql, char16_t *out, int len)
{
    guarded([&] {
        c->requireDb();
        Stmt st(c->db, "EXPLAIN QUERY PLAN " + c->rewrite(utf8(sql)));
        std::string plan;
        while (step(st) == SQLITE_ROW)
            plan += (plan.empty() ? "" : "\n") + text(st, 3);
        copy16(out, utf16(plan), len / 2);
    });
}

// CCommand
EXPORT int CCommand_get_class_size() { return sizeof(Command); }
EXPORT void CCommand_ctor(Command *m) { new (m) Command(); }
EXPORT void CCommand_dtor(Command *m) { m->~Command(); }
EXPORT void CCommand_PrepareText(Command *m, Conn *c, const char16_t *sql) { guarded([&] { m->prepare(c, utf8(sql)); }); }
EXPORT void CCommand_PrepareProcedure(Command *m, Conn *c, const char16_t *name)
{
    guarded([&] { m->prepare(c, c->procedure(utf8(name))); });
}
EXPORT void CCommand_AddParameterData(Command *m, const char16_t *name, int direction, int type, void *data, int size)
{
    guarded([&] { m->params.push_back(Param{strip(utf8(name)), direction, parameterValue(type, data, size)}); });
}
EXPORT void CCommand_AddParameter(Command *m, const char16_t *name, int direction, int type)
{
    CCommand_AddParameterData(m, name, direction, type, nullptr, 0);
}
// An output parameter reads the variable of its name; false when the batch did not set it.
// Decimal kinds come back as text and a guid as its 16 bytes, as AddParameter takes them.
EXPORT char CCommand_GetParameter(Command *m, const char16_t *name, int *type, void *data, int size)
{
    char found = 0;
    guarded([&] {
        auto var = m->vars.find(strip(utf8(name)));
        if (var == m->vars.end() || !var->second.set)
            return;
        TypeInfo t = var->second.type;
        if (!t.type)
            t.type = valueType(var->second.value);
        bool decimal = t.type == T_DECIMAL || t.type == T_MONEY || t.type == T_SMALLMONEY;
        std::string b = (decimal && var->second.value.t != SQLITE_NULL) ? decimalText(var->second.value, t) + '\0'
                                                                         : encode(m->conn->db, var->second.value, t);
        *type = b.empty() ? T_NULL : t.type;
        memcpy(data, b.data(), std::min<size_t>(size, b.size()));
        found = 1;
    });
    return found;
}
EXPORT void CCommand_Execute(Command *m) { guarded([&] { m->run(nullptr); }); }
EXPORT void CCommand_Open(Command *m, Recordset *rs) { guarded([&] { m->run(rs); }); }

// CRecordset and FIELD_INFO
EXPORT int CRecordset_get_class_size() { return sizeof(Recordset); }
EXPORT void CRecordset_ctor(Recordset *r) { new (r) Recordset(); }
EXPORT void CRecordset_dtor(Recordset *r) { r->~Recordset(); }
EXPORT int CRecordset_GetFieldCount(Recordset *r) { return r->fields.size(); }
EXPORT char CRecordset_IsEOF(Recordset *r) { return r->cur >= r->rows.size(); }
EXPORT void CRecordset_Next(Recordset *r)
{
    if (r->cur < r->rows.size())
        r->cur++;
}
EXPORT void CRecordset_GetSchemaInfo(Recordset *r, unsigned *count, long long *affected, char *add, char *edit, char *del,
                                     unsigned short *startPriority, unsigned short *endPriority, unsigned *q0, unsigned *q1,
                                     unsigned *q2, unsigned *q3, unsigned *mempages, unsigned *diskpages, double *cpu)
{
    *count = r->count;
    *affected = r->affected;
    *add = *edit = *del = r->allow;
    *startPriority = *endPriority = r->priority;
    *q0 = r->quants[0];
    *q1 = r->quants[1];
    *q2 = r->quants[2];
    *q3 = r->quants[3];
    *mempages = r->mempages;
    *diskpages = r->diskpages;
    *cpu = r->cpu;
}
EXPORT Field *CRecordset_GetFieldInfo(Recordset *r, int i) { return &r->fields[i]; }
EXPORT void FIELD_INFO_GetName(Field *f, char16_t *buf) { copy16(buf, f->name, 64); }
EXPORT int FIELD_INFO_GetId(Field *f) { return f->id; }
EXPORT int FIELD_INFO_GetType(Field *f) { return f->type.type; }
EXPORT unsigned char FIELD_INFO_GetPrecision(Field *f) { return f->type.prec; }
EXPORT unsigned char FIELD_INFO_GetScale(Field *f) { return f->type.scale; }
EXPORT unsigned long long FIELD_INFO_GetTableId(Field *f) { return f->table; }
EXPORT int FIELD_INFO_GetFieldSize(Field *f) { return cell(f).size(); }
EXPORT char FIELD_INFO_IsNull(Field *f) { return cell(f).empty(); }
EXPORT unsigned char FIELD_INFO_GetVisibilityMask(Field *f) { return f->vmask; }
EXPORT char FIELD_INFO_ReadField(Field *f, void *data, int *size)
{
    const std::string &b = cell(f);
    memcpy(data, b.data(), std::min<size_t>(*size, b.size()));
    *size = b.size();
    return 1;
}

// CEmbeddedDB; the stand-in engine lives in this library, so the engine path is not needed.
EXPORT int CEmbeddedDB_get_class_size() { return sizeof(Embedded); }
EXPORT void CEmbeddedDB_ctor(Embedded *e, const char16_t *) { new (e) Embedded(); }
EXPORT void CEmbeddedDB_dtor(Embedded *e) { e->~Embedded(); }
EXPORT void CEmbeddedDB_Create(Embedded *, const char16_t *path)
{
    guarded([&] {
        std::string folder = utf8(path);
        if (mkdir(folder.c_str(), 0777) != 0)
            fail("Cannot create the database " + folder + ": " + strerror(errno));
    });
}
EXPORT void CEmbeddedDB_OpenShared(Embedded *e, const char16_t *path, int, int pages, int connections, int)
{
    guarded([&] { e->open(utf8(path), pages, connections, LOCK_SH); });
}
EXPORT void CEmbeddedDB_OpenInProcess(Embedded *e, const char16_t *path, int, int pages, int connections)
{
    guarded([&] { e->open(utf8(path), pages, connections, LOCK_EX); });
}
EXPORT void CEmbeddedDB_Connect(Embedded *e, Conn *c) { guarded([&] { e->connect(c); }); }
EXPORT void CEmbeddedDB_Close(Embedded *e) { e->close(); }
EXPORT void CEmbeddedDB_Shutdown(Embedded *e) { e->close(); }

// CBulkImportFile and CBulkExportFile
EXPORT int CBulkImportFile_get_class_size() { return sizeof(Bulk); }
EXPORT void CBulkImportFile_ctor(Bulk *) {}
EXPORT void CBulkImportFile_dtor(Bulk *) {}
EXPORT void CBulkImportFile_Import(Bulk *, Conn *c, const char16_t *table, const char16_t *file, const char16_t *format, Progress progress)
{
    guarded([&] { importTable(c, utf8(table), utf8(file), utf8(format), progress); });
}
EXPORT int CBulkExportFile_get_class_size() { return sizeof(Bulk); }
EXPORT void CBulkExportFile_ctor(Bulk *) {}
EXPORT void CBulkExportFile_dtor(Bulk *) {}
EXPORT void CBulkExportFile_Export(Bulk *, Conn *c, const char16_t *table, const char16_t *file, const char16_t *format, Progress progress)
{
    guarded([&] { exportTable(c, utf8(table), utf8(file), utf8(format), progress); });
}
