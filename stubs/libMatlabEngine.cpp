// Stand-in for libMatlabEngine, the native library that fronts the numeric computing host. The
// host program is not on these machines, so this plain replacement keeps its sessions inside the
// calling process and computes every answer from its input. It exports the C entry points that
// CppEngineApi and MATLABArrayFactory declare, with the same marshalling: UTF-16 options, session
// names and text, a narrow function name, one-byte flags and 64-bit session and call handles.
#include <algorithm>
#include <chrono>
#include <condition_variable>
#include <cstdint>
#include <cstdlib>
#include <cstring>
#include <map>
#include <memory>
#include <mutex>
#include <sstream>
#include <string>
#include <thread>
#include <vector>

#define EXPORT extern "C" __attribute__((visibility("default")))

namespace {

struct Array {
    bool isChar = false;
    std::vector<double> data;
    std::u16string text;
};

struct Session {
    std::mutex m;
    bool running = true;
    std::u16string sharedName;
    std::map<std::u16string, Array> workspace;
};

struct Connection {
    std::shared_ptr<Session> session;
    bool started;
};

struct Call {
    std::mutex m;
    std::condition_variable cv;
    bool cancelled = false;
    bool done = false;
};

std::mutex g_lock;
std::string g_language;
bool g_client = false;
uint64_t g_nextId = 1;
uint64_t g_nextShare = 1;
std::map<uint64_t, Connection> g_connections;
std::map<uint64_t, std::shared_ptr<Call>> g_calls;

std::u16string widen(const std::string& s) { return std::u16string(s.begin(), s.end()); }

// Ends a started session; its shared name leaves find with it.
void endSession(Session& s) {
    std::lock_guard<std::mutex> l(s.m);
    s.running = false;
}

uint64_t connect(std::shared_ptr<Session> s, bool started) {
    uint64_t id = g_nextId++;
    g_connections[id] = Connection{std::move(s), started};
    return id;
}

// The started sessions that are shared and still running; the caller holds g_lock.
std::vector<std::shared_ptr<Session>> sharedSessions() {
    std::vector<std::shared_ptr<Session>> shared;
    for (auto& c : g_connections) {
        auto& s = c.second.session;
        std::lock_guard<std::mutex> l(s->m);
        if (c.second.started && s->running && !s->sharedName.empty()) shared.push_back(s);
    }
    return shared;
}

std::u16string text(const Array& a) {
    if (a.isChar) return a.text;
    std::ostringstream out;
    for (size_t i = 0; i < a.data.size(); i++) out << (i ? " " : "") << a.data[i];
    return widen(out.str());
}

const std::u16string& textArg(const std::vector<Array>& args, size_t i) {
    if (i >= args.size() || !args[i].isChar) throw u"Argument " + widen(std::to_string(i + 1)) + u" must be text.";
    return args[i].text;
}

typedef void (*SuccessFn)(void*, void**, uint64_t);
typedef void (*ExceptionFn)(void*, const char16_t*);
typedef void (*WriteFn)(void*, void*, const char16_t*, uint64_t);
typedef void (*DeleteFn)(void*);

struct Output {
    WriteFn writer;
    void* p;
    void* stream;
    void line(const std::u16string& s) const {
        std::u16string l = s + u"\n";
        writer(p, stream, l.c_str(), l.size());
    }
};

// Runs one function call and returns its results; an error is thrown as its message.
std::vector<Array> run(const std::string& fn, uint64_t nlhs, std::vector<Array>& args,
                       const std::shared_ptr<Session>& session, Call& call, const Output& out,
                       const Output& err) {
    static const std::map<std::string, uint64_t> outputs = {
        {"disp", 0}, {"plus", 1}, {"assignin", 0}, {"evalin", 1},
        {"warning", 0}, {"error", 0}, {"pause", 0}};
    auto known = outputs.find(fn);
    if (known == outputs.end()) throw u"Undefined function '" + widen(fn) + u"'.";
    if (nlhs > known->second) throw std::u16string(u"Too many output arguments.");
    if (!session) throw std::u16string(u"The session has ended.");
    {
        std::lock_guard<std::mutex> l(session->m);
        if (!session->running) throw std::u16string(u"The session has ended.");
    }
    if (fn == "disp") {
        for (auto& a : args) out.line(text(a));
        return {};
    }
    if (fn == "plus") {
        if (args.size() != 2 || args[0].isChar || args[1].isChar)
            throw std::u16string(u"plus takes two numeric arguments.");
        auto &a = args[0].data, &b = args[1].data;
        if (a.size() != b.size() && a.size() != 1 && b.size() != 1)
            throw std::u16string(u"Arrays have incompatible sizes for this operation.");
        Array r;
        size_t n = a.size() == 1 ? b.size() : a.size();
        for (size_t i = 0; i < n; i++) r.data.push_back(a[a.size() == 1 ? 0 : i] + b[b.size() == 1 ? 0 : i]);
        return {r};
    }
    if (fn == "assignin" || fn == "evalin") {
        if (textArg(args, 0) != u"base") throw std::u16string(u"Only the 'base' workspace is known.");
        const std::u16string& name = textArg(args, 1);
        std::lock_guard<std::mutex> l(session->m);
        if (fn == "assignin") {
            if (args.size() != 3) throw std::u16string(u"assignin takes a workspace, a name and a value.");
            session->workspace[name] = args[2];
            return {};
        }
        auto v = session->workspace.find(name);
        if (v == session->workspace.end()) throw u"Undefined variable '" + name + u"'.";
        return {v->second};
    }
    if (fn == "warning") {
        err.line(u"Warning: " + textArg(args, 0));
        return {};
    }
    if (fn == "error") throw textArg(args, 0);
    // pause
    if (args.size() != 1 || args[0].isChar || args[0].data.size() != 1)
        throw std::u16string(u"pause takes a number of seconds.");
    std::unique_lock<std::mutex> l(call.m);
    call.cv.wait_for(l, std::chrono::duration<double>(args[0].data[0]), [&] { return call.cancelled; });
    return {};
}

}  // namespace

EXPORT void cpp_engine_set_client_language(const char* language) {
    std::lock_guard<std::mutex> l(g_lock);
    g_language = language;
}

EXPORT void cpp_engine_create_session() {
    std::lock_guard<std::mutex> l(g_lock);
    g_client = true;
}

// Ends every session this client started, and every connection it holds.
EXPORT void cpp_engine_terminate_session() {
    std::lock_guard<std::mutex> l(g_lock);
    for (auto& c : g_connections)
        if (c.second.started) endSession(*c.second.session);
    g_connections.clear();
    g_client = false;
}

EXPORT uint64_t cpp_engine_create_out_of_process_matlab(const char16_t** options, uint64_t size, bool* errFlag) {
    bool share = false;
    *errFlag = false;
    for (uint64_t i = 0; i < size; i++) {
        std::u16string o = options[i];
        if (o == u"-nodesktop" || o == u"-nosplash" || o == u"-nodisplay" || o == u"-nojvm") continue;
        if (o == u"-r" && i + 1 < size && std::u16string(options[i + 1]) == u"matlab.engine.shareEngine") {
            share = true;
            i++;
            continue;
        }
        *errFlag = true;
        return 0;
    }
    std::lock_guard<std::mutex> l(g_lock);
    if (!g_client) {
        *errFlag = true;
        return 0;
    }
    auto s = std::make_shared<Session>();
    if (share) s->sharedName = u"MATLAB_" + widen(std::to_string(g_nextShare++));
    return connect(s, true);
}

// The shared sessions still running, each named once.
EXPORT uint64_t cpp_engine_find_shared_matlab(char16_t*** names) {
    std::lock_guard<std::mutex> l(g_lock);
    std::vector<std::u16string> found;
    for (auto& s : sharedSessions()) found.push_back(s->sharedName);
    *names = static_cast<char16_t**>(malloc(sizeof(char16_t*) * (found.size() + 1)));
    for (size_t i = 0; i < found.size(); i++) {
        size_t bytes = (found[i].size() + 1) * sizeof(char16_t);
        (*names)[i] = static_cast<char16_t*>(malloc(bytes));
        memcpy((*names)[i], found[i].c_str(), bytes);
    }
    return found.size();
}

EXPORT void cpp_engine_destroy_names(char16_t** names, uint64_t size) {
    for (uint64_t i = 0; i < size; i++) free(names[i]);
    free(names);
}

EXPORT uint64_t cpp_engine_attach_shared_matlab(const char16_t* name, bool* errFlag) {
    std::lock_guard<std::mutex> l(g_lock);
    for (auto& s : sharedSessions()) {
        if (s->sharedName == name) {
            *errFlag = false;
            return connect(s, false);
        }
    }
    *errFlag = true;
    return 0;
}

// A started session ends; an attached handle ends only its own connection.
EXPORT void cpp_engine_terminate_out_of_process_matlab(uint64_t handle) {
    std::lock_guard<std::mutex> l(g_lock);
    auto c = g_connections.find(handle);
    if (c == g_connections.end()) return;
    if (c->second.started) endSession(*c->second.session);
    g_connections.erase(c);
}

EXPORT uint64_t cpp_engine_feval_with_completion(uint64_t handle, const char* function, uint64_t nlhs,
                                                 bool scalar, void** args, uint64_t nrhs,
                                                 SuccessFn success, ExceptionFn exception, void* p,
                                                 void* output, void* error, WriteFn writer, DeleteFn deleter) {
    // The arguments are copied now: their pointer block lives only for this call.
    std::vector<Array> values;
    for (uint64_t i = 0; i < nrhs; i++) values.push_back(*static_cast<Array*>(args[i]));
    auto call = std::make_shared<Call>();
    std::shared_ptr<Session> session;
    uint64_t id;
    {
        std::lock_guard<std::mutex> l(g_lock);
        auto c = g_connections.find(handle);
        if (c != g_connections.end()) session = c->second.session;
        id = g_nextId++;
        g_calls[id] = call;
    }
    std::string fn = function;
    std::thread([=]() mutable {
        Output out{writer, p, output}, err{writer, p, error};
        std::vector<Array> results;
        std::u16string message;
        bool failed = false;
        try {
            results = run(fn, nlhs, values, session, *call, out, err);
        } catch (const std::u16string& m) {
            message = m;
            failed = true;
        }
        bool cancelled;
        {
            std::lock_guard<std::mutex> l(call->m);
            call->done = true;
            cancelled = call->cancelled;
        }
        // A cancelled call reports nothing; the caller has already ended its task.
        if (!cancelled && failed) {
            exception(p, message.c_str());
        } else if (!cancelled) {
            std::vector<void*> arrays;
            for (auto& r : results) arrays.push_back(new Array(r));
            success(p, arrays.data(), arrays.size());
        }
        deleter(p);
    }).detach();
    return id;
}

// True when the call was still running and is now stopped; false when it had already ended.
EXPORT bool cpp_engine_cancel_feval_with_completion(uint64_t task, bool allowInterruption) {
    std::shared_ptr<Call> call;
    {
        std::lock_guard<std::mutex> l(g_lock);
        auto c = g_calls.find(task);
        if (c == g_calls.end()) return false;
        call = c->second;
    }
    std::lock_guard<std::mutex> l(call->m);
    if (call->done) return false;
    call->cancelled = true;
    call->cv.notify_all();
    return true;
}

// The worker keeps its own reference, so the record may go while it finishes.
EXPORT void cpp_engine_destroy_task_handle(uint64_t task) {
    std::lock_guard<std::mutex> l(g_lock);
    g_calls.erase(task);
}

EXPORT void* cpp_engine_create_double_array(const double* data, uint64_t count) {
    auto a = new Array();
    a->data.assign(data, data + count);
    return a;
}

EXPORT void* cpp_engine_create_char_array(const char16_t* text) {
    auto a = new Array();
    a->isChar = true;
    a->text = text;
    return a;
}

EXPORT bool cpp_engine_array_is_char(void* array) { return static_cast<Array*>(array)->isChar; }

EXPORT uint64_t cpp_engine_get_array_count(void* array) {
    auto a = static_cast<Array*>(array);
    return a->isChar ? a->text.size() : a->data.size();
}

EXPORT void cpp_engine_get_doubles(void* array, double* data) {
    auto& d = static_cast<Array*>(array)->data;
    std::copy(d.begin(), d.end(), data);
}

EXPORT const char16_t* cpp_engine_get_text(void* array) { return static_cast<Array*>(array)->text.c_str(); }

EXPORT void cpp_engine_destroy_array(void* array) { delete static_cast<Array*>(array); }
