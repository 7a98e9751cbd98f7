/*
 * ZALRELIA.exe stand-in: a plain stand-in for the game (Phantom Blade Zero, Steam App 4115450),
 * NOT the real game. Native so that Process.GetProcessesByName("ZALRELIA") finds it under Mono.
 *
 * - Reads <LocalAppData>/ZALRELIA/Saved/Config/Windows/GameUserSettings.ini (creates it with its own
 *   defaults when missing) and keeps a save folder <LocalAppData>/ZALRELIA/Saved/SaveGames with a .sav.
 *   LocalAppData = $XDG_DATA_HOME or ~/.local/share (what Mono returns).
 * - Opens an X window (title ZALRELIA, _NET_WM_PID set), takes the input focus, counts keys, mouse moves,
 *   clicks and wheel steps, and writes them to <LocalAppData>/ZALRELIA/Saved/Logs/ZALRELIA.log.
 * - Frame loop whose frame time follows the loaded settings (see frame_model), with jitter; every present is
 *   appended to the frame log $ZALRELIA_FRAME_DIR/<pid>.frames (default /tmp/zalrelia-standin/frames): a first line
 *   "# ZALRELIA.exe pid=<pid> vsync=<0|1> mode=<FullscreenMode>", then per present
 *   "<cpu_start> <present_start> <present_end> <gpu_ms> <cpu_ms>", times = CLOCK_MONOTONIC in 100 ns ticks.
 * - SIGTERM/SIGINT/window close: rewrites the ini with the values it ran (other lines kept), touches its saves,
 *   exits 0. SIGKILL leaves both alone.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/Xatom.h>
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <math.h>
#include <signal.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define GUS "/Script/Engine.GameUserSettings"
#define SG  "ScalabilityGroups"

/* Keys the game knows: read at start, written back on a clean exit (added with the default when absent).
   kind: 'i' integer, 'f' float, 'b' bool. */
typedef struct { const char *sec, *key; char kind; const char *def; } KeyDef;
static const KeyDef KEYS[] = {
    { SG,  "sg.ResolutionQuality", 'i', "100" },
    { SG,  "sg.ViewDistanceQuality", 'i', "3" },
    { SG,  "sg.AntiAliasingQuality", 'i', "3" },
    { SG,  "sg.ShadowQuality", 'i', "3" },
    { SG,  "sg.GlobalIlluminationQuality", 'i', "3" },
    { SG,  "sg.ReflectionQuality", 'i', "3" },
    { SG,  "sg.PostProcessQuality", 'i', "3" },
    { SG,  "sg.TextureQuality", 'i', "3" },
    { SG,  "sg.EffectsQuality", 'i', "3" },
    { SG,  "sg.FoliageQuality", 'i', "3" },
    { SG,  "sg.ShadingQuality", 'i', "3" },
    { GUS, "bUseVSync", 'b', "False" },
    { GUS, "bUseDynamicResolution", 'b', "False" },
    { GUS, "ResolutionSizeX", 'i', "1920" },
    { GUS, "ResolutionSizeY", 'i', "1080" },
    { GUS, "LastUserConfirmedResolutionSizeX", 'i', "1920" },
    { GUS, "LastUserConfirmedResolutionSizeY", 'i', "1080" },
    { GUS, "WindowPosX", 'i', "-1" },
    { GUS, "WindowPosY", 'i', "-1" },
    { GUS, "FullscreenMode", 'i', "1" },
    { GUS, "LastConfirmedFullscreenMode", 'i', "1" },
    { GUS, "PreferredFullscreenMode", 'i', "1" },
    { GUS, "Version", 'i', "5" },
    { GUS, "AudioQualityLevel", 'i', "0" },
    { GUS, "FrameRateLimit", 'f', "0" },
    { GUS, "gq.OverallQualityLevel", 'i', "3" },
    { GUS, "gq.Ind.ViewDistanceQualityLevel", 'i', "3" },
    { GUS, "gq.Ind.TextureQualityLevel", 'i', "3" },
    { GUS, "gq.Ind.ShadowQualityLevel", 'i', "3" },
    { GUS, "gq.Ind.GlobalIlluminationQualityLevel", 'i', "3" },
    { GUS, "gq.Ind.ReflectionQualityLevel", 'i', "3" },
    { GUS, "gq.Ind.PostProcessQualityLevel", 'i', "3" },
    { GUS, "gq.Ind.EffectsQualityLevel", 'i', "3" },
    { GUS, "gq.Ind.FoliageQualityLevel", 'i', "3" },
    { GUS, "gq.Ind.ShadingQualityLevel", 'i', "3" },
    { GUS, "gq.Ind.HighQualityHair", 'i', "1" },
    { GUS, "gq.Ind.RayTracingQualityLevel", 'i', "0" },
    { GUS, "gq.Ind.ResolutionQualityLevel", 'i', "3" },
};
#define NKEYS ((int)(sizeof KEYS / sizeof KEYS[0]))

static struct { int line; char raw[256]; double num; int isnum; } kv[NKEYS];
static char **lines; static int nlines, cap_lines, crlf = 1;
static char ini_path[2048], save_dir[2048], log_path[2048], frame_path[2048];
static FILE *logfp;
static volatile sig_atomic_t quit_sig;

static void logmsg(const char *fmt, ...) {
    char buf[1024]; va_list ap; va_start(ap, fmt); vsnprintf(buf, sizeof buf, fmt, ap); va_end(ap);
    struct timespec ts; clock_gettime(CLOCK_REALTIME, &ts); struct tm tm; localtime_r(&ts.tv_sec, &tm);
    char t[64]; strftime(t, sizeof t, "%Y.%m.%d-%H.%M.%S", &tm);
    if (logfp) { fprintf(logfp, "[%s:%03ld][%d] %s\n", t, ts.tv_nsec / 1000000, (int)getpid(), buf); fflush(logfp); }
    fprintf(stderr, "ZALRELIA: %s\n", buf);
}

static void mkdirs(const char *path) {   /* mkdir -p */
    char p[1024]; snprintf(p, sizeof p, "%s", path);
    for (char *s = p + 1; *s; s++) if (*s == '/') { *s = 0; mkdir(p, 0755); *s = '/'; }
    mkdir(p, 0755);
}

static long long now_ticks(void) {
    struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 10000000LL + ts.tv_nsec / 100;
}

static void sleep_until(long long ticks) {
    struct timespec ts = { (time_t)(ticks / 10000000LL), (long)(ticks % 10000000LL) * 100 };
    while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &ts, NULL) == EINTR && !quit_sig) {}
}

/* ---------------- ini ---------------- */

static void add_line(int at, const char *s) {
    if (nlines == cap_lines) { cap_lines = cap_lines ? cap_lines * 2 : 64; lines = realloc(lines, cap_lines * sizeof *lines); }
    memmove(lines + at + 1, lines + at, (nlines - at) * sizeof *lines);
    lines[at] = strdup(s); nlines++;
}

static char *trim(char *s) {
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s); while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

static int parse_num(const char *s, double *out) {
    char *end; errno = 0; double d = strtod(s, &end);
    if (end == s || errno) return 0;
    while (isspace((unsigned char)*end)) end++;
    if (*end) return 0;
    *out = d; return 1;
}

static int parse_bool(const char *s, double *out) {
    if (!strcasecmp(s, "true")) { *out = 1; return 1; }
    if (!strcasecmp(s, "false")) { *out = 0; return 1; }
    return parse_num(s, out);
}

/* Section name of the header line, or NULL. */
static int section_of(const char *line, char *out, size_t n) {
    char tmp[512]; snprintf(tmp, sizeof tmp, "%s", line); char *t = trim(tmp);
    size_t len = strlen(t);
    if (len < 2 || t[0] != '[' || t[len - 1] != ']') return 0;
    t[len - 1] = 0; snprintf(out, n, "%s", t + 1); return 1;
}

/* Line index of key in section sec (any section when sec is NULL), or -1. */
static int find_key(const char *sec, const char *key) {
    char cur[512] = "";
    for (int i = 0; i < nlines; i++) {
        if (section_of(lines[i], cur, sizeof cur)) continue;
        if (sec && strcasecmp(cur, sec)) continue;
        const char *eq = strchr(lines[i], '=');
        if (!eq) continue;
        char name[256]; size_t n = (size_t)(eq - lines[i]); if (n >= sizeof name) continue;
        memcpy(name, lines[i], n); name[n] = 0;
        if (!strcasecmp(trim(name), key)) return i;
    }
    return -1;
}

static void write_defaults(void) {
    FILE *f = fopen(ini_path, "w");
    if (!f) { logmsg("cannot create %s: %s", ini_path, strerror(errno)); return; }
    const char *secs[] = { SG, GUS };
    for (int s = 0; s < 2; s++) {
        fprintf(f, "[%s]\r\n", secs[s]);
        for (int k = 0; k < NKEYS; k++)
            if (!strcmp(KEYS[k].sec, secs[s])) fprintf(f, "%s=%s\r\n", KEYS[k].key, KEYS[k].def);
        fprintf(f, "\r\n");
    }
    fclose(f);
    logmsg("first launch: created %s with the game's defaults", ini_path);
}

static void load_ini(void) {
    struct stat st;
    if (stat(ini_path, &st) != 0) write_defaults();
    FILE *f = fopen(ini_path, "r");
    char buf[4096];
    int sawcr = 0, sawlf = 0;
    while (f && fgets(buf, sizeof buf, f)) {
        size_t n = strlen(buf);
        if (n && buf[n - 1] == '\n') { buf[--n] = 0; sawlf = 1; }
        if (n && buf[n - 1] == '\r') { buf[--n] = 0; sawcr = 1; }
        if (nlines == 0 && (unsigned char)buf[0] == 0xEF && (unsigned char)buf[1] == 0xBB && (unsigned char)buf[2] == 0xBF)
            memmove(buf, buf + 3, strlen(buf + 3) + 1);   /* BOM */
        add_line(nlines, buf);
    }
    if (f) fclose(f);
    if (sawlf) crlf = sawcr;
    for (int k = 0; k < NKEYS; k++) {
        int i = find_key(KEYS[k].sec, KEYS[k].key);
        if (i < 0) i = find_key(NULL, KEYS[k].key);
        kv[k].line = i;
        snprintf(kv[k].raw, sizeof kv[k].raw, "%s", i >= 0 ? trim(strchr(lines[i], '=') + 1) : KEYS[k].def);
        kv[k].isnum = KEYS[k].kind == 'b' ? parse_bool(kv[k].raw, &kv[k].num) : parse_num(kv[k].raw, &kv[k].num);
        if (!kv[k].isnum) { double d = 0; (KEYS[k].kind == 'b' ? parse_bool : parse_num)(KEYS[k].def, &d); kv[k].num = d; }
    }
}

static double val(const char *key) {
    for (int k = 0; k < NKEYS; k++) if (!strcmp(KEYS[k].key, key)) return kv[k].num;
    return 0;
}

/* The game's own spelling of a value it ran: same value as read (numbers re-formatted the way UE does). */
static void format_value(int k, char *out, size_t n) {
    const char *raw = kv[k].raw;
    if (!kv[k].isnum) { snprintf(out, n, "%s", raw); return; }
    double v = kv[k].num;
    switch (KEYS[k].kind) {
    case 'b':
        if (!strcasecmp(raw, "true") || !strcasecmp(raw, "false")) snprintf(out, n, "%s", v != 0 ? "True" : "False");
        else snprintf(out, n, "%s", raw);
        break;
    case 'f': snprintf(out, n, "%.6f", v); break;
    default:
        if (v == floor(v) && fabs(v) < 1e15) snprintf(out, n, "%lld", (long long)v);
        else snprintf(out, n, "%.6f", v);
    }
}

static void save_ini(void) {
    for (int k = 0; k < NKEYS; k++) {
        char v[300], line[700];
        format_value(k, v, sizeof v);
        if (kv[k].line >= 0) {
            const char *l = lines[kv[k].line]; const char *eq = strchr(l, '=');
            snprintf(line, sizeof line, "%.*s=%s", (int)(eq - l), l, v);
            free(lines[kv[k].line]); lines[kv[k].line] = strdup(line);
            continue;
        }
        /* absent: add after the last non-empty line of its section, creating the section when needed
           (sg.* only come with a fresh file: the game doesn't add groups it didn't find) */
        if (!strcmp(KEYS[k].sec, SG)) continue;
        char cur[512] = ""; int at = -1, in = 0;
        for (int i = 0; i < nlines; i++) {
            if (section_of(lines[i], cur, sizeof cur)) { in = !strcasecmp(cur, KEYS[k].sec); if (in) at = i; continue; }
            char tmp[512]; snprintf(tmp, sizeof tmp, "%s", lines[i]);
            if (in && *trim(tmp)) at = i;
        }
        if (at < 0) {
            char h[600]; snprintf(h, sizeof h, "[%s]", KEYS[k].sec);
            if (nlines && *lines[nlines - 1]) add_line(nlines, "");
            add_line(nlines, h); at = nlines - 1;
        }
        snprintf(line, sizeof line, "%s=%s", KEYS[k].key, v);
        add_line(at + 1, line);
        for (int j = 0; j < NKEYS; j++) if (kv[j].line > at) kv[j].line++;
        kv[k].line = at + 1;
    }
    FILE *f = fopen(ini_path, "w");
    if (!f) { logmsg("cannot write %s: %s", ini_path, strerror(errno)); return; }
    for (int i = 0; i < nlines; i++) fprintf(f, "%s%s", lines[i], crlf ? "\r\n" : "\n");
    fclose(f);
    logmsg("saved settings to %s", ini_path);
}

/* ---------------- saves ---------------- */

static void saves(int touch) {
    mkdirs(save_dir);
    DIR *d = opendir(save_dir); struct dirent *e; int n = 0;
    while (d && (e = readdir(d))) {
        size_t l = strlen(e->d_name);
        if (l < 4 || strcasecmp(e->d_name + l - 4, ".sav")) continue;
        char p[2400]; snprintf(p, sizeof p, "%s/%s", save_dir, e->d_name);
        struct stat st; stat(p, &st);
        if (touch) { utimensat(AT_FDCWD, p, NULL, 0); logmsg("saved game %s", e->d_name); }
        else logmsg("loaded save %s (%lld bytes)", e->d_name, (long long)st.st_size);
        n++;
    }
    if (d) closedir(d);
    if (n == 0) {
        char p[2400]; snprintf(p, sizeof p, "%s/SaveSlot_0.sav", save_dir);
        FILE *f = fopen(p, "w");
        if (f) { fprintf(f, "ZALRELIA stand-in save\nchapter=1\n"); fclose(f); }
        logmsg("new game: created %s", p);
    }
}

/* ---------------- frame model ---------------- */

typedef struct { double gpu_ms, cpu_ms, cap_ms, frame_ms; int w, h; } Model;

static const char *DETAILS[] = { "gq.Ind.ViewDistanceQualityLevel", "gq.Ind.TextureQualityLevel",
    "gq.Ind.ShadowQualityLevel", "gq.Ind.GlobalIlluminationQualityLevel", "gq.Ind.ReflectionQualityLevel",
    "gq.Ind.PostProcessQualityLevel", "gq.Ind.EffectsQualityLevel", "gq.Ind.FoliageQualityLevel", "gq.Ind.ShadingQualityLevel" };

static double quality(void) {   /* mean detail level 0..4 (the preset sets them all alike) */
    double q = 0; for (int i = 0; i < 9; i++) q += val(DETAILS[i]);
    return fmin(fmax(q / 9, 0), 4);
}

/* gpu = 1.5 + 7 * (pixels / 1920x1080) * (0.5 + 0.25 * quality) * (1 + 0.4 * rt) ms;  cpu = 2.5 + 0.25 * quality + 0.5 * rt ms;
   frame = max(gpu, cpu, 1000 / FrameRateLimit when > 0, 1000 / 60 with V-Sync). Borderless (FullscreenMode 1) renders at
   the desktop size, the other modes at ResolutionSizeX x ResolutionSizeY. */
static Model frame_model(int desk_w, int desk_h) {
    Model m;
    double q = quality();
    double rt = fmin(fmax(val("gq.Ind.RayTracingQualityLevel"), 0), 2);
    m.w = (int)val("ResolutionSizeX"); m.h = (int)val("ResolutionSizeY");
    if (((int)val("FullscreenMode") == 1 && desk_w > 0) || m.w <= 0 || m.h <= 0) { m.w = desk_w > 0 ? desk_w : 1920; m.h = desk_h > 0 ? desk_h : 1080; }
    double mp = m.w * (double)m.h / (1920.0 * 1080.0);
    m.gpu_ms = 1.5 + 7.0 * mp * (0.5 + 0.25 * q) * (1 + 0.4 * rt);
    m.cpu_ms = 2.5 + 0.25 * q + 0.5 * rt;
    double limit = val("FrameRateLimit");
    m.cap_ms = limit > 0 ? 1000.0 / limit : 0;
    if (val("bUseVSync") != 0 && m.cap_ms < 1000.0 / 60) m.cap_ms = 1000.0 / 60;
    m.frame_ms = fmax(fmax(m.gpu_ms, m.cpu_ms), m.cap_ms);
    return m;
}

static double jitter(double pct) {   /* zero-mean triangular in [-pct, +pct] */
    return pct * ((double)rand() / RAND_MAX + (double)rand() / RAND_MAX - 1.0);
}

/* ---------------- main ---------------- */

static void on_signal(int s) { quit_sig = s; }

static void prune_frame_logs(const char *dir) {   /* logs of processes that are gone */
    DIR *d = opendir(dir); struct dirent *e;
    while (d && (e = readdir(d))) {
        int pid = atoi(e->d_name);
        if (pid > 0 && strstr(e->d_name, ".frames") && kill(pid, 0) != 0 && errno == ESRCH) {
            char p[1280]; snprintf(p, sizeof p, "%s/%s", dir, e->d_name); unlink(p);
        }
    }
    if (d) closedir(d);
}

int main(int argc, char **argv) {
    const char *home = getenv("HOME") ? getenv("HOME") : "/tmp";
    char data[900];
    if (getenv("XDG_DATA_HOME") && getenv("XDG_DATA_HOME")[0] == '/') snprintf(data, sizeof data, "%s/ZALRELIA/Saved", getenv("XDG_DATA_HOME"));
    else snprintf(data, sizeof data, "%s/.local/share/ZALRELIA/Saved", home);
    char dir[1100];
    snprintf(dir, sizeof dir, "%s/Config/Windows", data); mkdirs(dir);
    snprintf(ini_path, sizeof ini_path, "%s/GameUserSettings.ini", dir);
    snprintf(save_dir, sizeof save_dir, "%s/SaveGames", data);
    snprintf(dir, sizeof dir, "%s/Logs", data); mkdirs(dir);
    snprintf(log_path, sizeof log_path, "%s/ZALRELIA.log", dir);
    logfp = fopen(log_path, "a");
    const char *fdir = getenv("ZALRELIA_FRAME_DIR") && *getenv("ZALRELIA_FRAME_DIR") ? getenv("ZALRELIA_FRAME_DIR") : "/tmp/zalrelia-standin/frames";
    mkdirs(fdir); chmod(fdir, 01777);
    prune_frame_logs(fdir);
    snprintf(frame_path, sizeof frame_path, "%s/%d.frames", fdir, (int)getpid());

    char args[1024] = ""; for (int i = 1; i < argc; i++) { strncat(args, " ", sizeof args - strlen(args) - 1); strncat(args, argv[i], sizeof args - strlen(args) - 1); }
    logmsg("ZALRELIA stand-in started (pid %d), args:%s", (int)getpid(), *args ? args : " (none)");

    struct sigaction sa; memset(&sa, 0, sizeof sa); sa.sa_handler = on_signal;
    sigaction(SIGTERM, &sa, NULL); sigaction(SIGINT, &sa, NULL); sigaction(SIGHUP, &sa, NULL);
    signal(SIGPIPE, SIG_IGN);

    load_ini();
    saves(0);

    Display *dpy = XOpenDisplay(NULL);
    Window win = 0; GC gc = 0; Atom wm_delete = 0;
    int desk_w = 0, desk_h = 0;
    if (dpy) { desk_w = DisplayWidth(dpy, DefaultScreen(dpy)); desk_h = DisplayHeight(dpy, DefaultScreen(dpy)); }
    else logmsg("no X display (DISPLAY=%s): running without a window", getenv("DISPLAY") ? getenv("DISPLAY") : "");
    Model m = frame_model(desk_w, desk_h);
    logmsg("settings: %dx%d render (FullscreenMode %d), preset %d, detail avg %.2f, ray tracing %d, limit %g, vsync %d",
           m.w, m.h, (int)val("FullscreenMode"), (int)val("gq.OverallQualityLevel"), quality(),
           (int)val("gq.Ind.RayTracingQualityLevel"), val("FrameRateLimit"), (int)val("bUseVSync"));
    logmsg("frame model: gpu %.2f ms, cpu %.2f ms, cap %.2f ms -> %.2f ms per frame (%.1f fps)",
           m.gpu_ms, m.cpu_ms, m.cap_ms, m.frame_ms, 1000.0 / m.frame_ms);

    int ww = 0, wh = 0, last_x = -1, last_y = -1;
    if (dpy) {
        int scr = DefaultScreen(dpy);
        int windowed = (int)val("FullscreenMode") == 2;
        ww = windowed && m.w < desk_w ? m.w : desk_w; wh = windowed && m.h < desk_h ? m.h : desk_h;
        win = XCreateSimpleWindow(dpy, RootWindow(dpy, scr), 0, 0, ww, wh, 0, BlackPixel(dpy, scr), BlackPixel(dpy, scr));
        XStoreName(dpy, win, "ZALRELIA");
        XClassHint ch = { "ZALRELIA", "ZALRELIA" }; XSetClassHint(dpy, win, &ch);
        long pid = getpid();
        XChangeProperty(dpy, win, XInternAtom(dpy, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
        wm_delete = XInternAtom(dpy, "WM_DELETE_WINDOW", False); XSetWMProtocols(dpy, win, &wm_delete, 1);
        XSelectInput(dpy, win, KeyPressMask | KeyReleaseMask | ButtonPressMask | ButtonReleaseMask | PointerMotionMask |
                     ExposureMask | StructureNotifyMask | FocusChangeMask);
        XkbSetDetectableAutoRepeat(dpy, True, NULL);
        XMapRaised(dpy, win);
        for (XEvent ev;;) { XNextEvent(dpy, &ev); if (ev.type == MapNotify) break; }
        XSetInputFocus(dpy, win, RevertToParent, CurrentTime);
        { Window r, c; int rx, ry; unsigned mask; if (XQueryPointer(dpy, win, &r, &c, &rx, &ry, &last_x, &last_y, &mask)) {} }
        gc = XCreateGC(dpy, win, 0, NULL);
        XSync(dpy, False);
        logmsg("window 0x%lx %dx%d mapped, input focus taken", (unsigned long)win, ww, wh);
    }

    int ffd = open(frame_path, O_WRONLY | O_CREAT | O_APPEND | O_TRUNC, 0644);
    { char h[128]; int n = snprintf(h, sizeof h, "# ZALRELIA.exe pid=%d vsync=%d mode=%d\n", (int)getpid(),
                                    val("bUseVSync") != 0, (int)val("FullscreenMode")); if (write(ffd, h, n) < 0) {} }
    logmsg("frame log %s", frame_path);

    srand((unsigned)now_ticks());
    long long keys = 0, moves = 0, clicks = 0, wheel = 0, frames = 0;
    long long sec_moves = 0, sec_dx = 0, sec_dy = 0, last_report = now_ticks();
    unsigned char down[256] = {0}; long long down_at[256] = {0};
    int warp_pending = 0;
    long long plan = now_ticks();   /* planned CPU start of the next frame */

    while (!quit_sig) {
        /* input */
        while (dpy && XPending(dpy)) {
            XEvent ev; XNextEvent(dpy, &ev);
            if (ev.type == KeyPress || ev.type == KeyRelease) {
                unsigned kc = ev.xkey.keycode & 255;
                KeySym ks = XkbKeycodeToKeysym(dpy, (KeyCode)kc, 0, 0);
                const char *name = XKeysymToString(ks); if (!name) name = "?";
                if (ev.type == KeyPress && !down[kc]) {
                    down[kc] = 1; down_at[kc] = now_ticks(); keys++;
                    logmsg("input: key %s down (keys %lld)", name, keys);
                } else if (ev.type == KeyRelease && down[kc]) {
                    down[kc] = 0;
                    logmsg("input: key %s up after %.2f s", name, (now_ticks() - down_at[kc]) / 1e7);
                }
            } else if (ev.type == ButtonPress) {
                int b = ev.xbutton.button;
                if (b >= 4 && b <= 7) { wheel++; logmsg("input: wheel %s (wheel steps %lld)", b == 4 ? "up" : b == 5 ? "down" : b == 6 ? "left" : "right", wheel); }
                else { clicks++; logmsg("input: mouse button %d click at %d,%d (clicks %lld)", b, ev.xbutton.x, ev.xbutton.y, clicks); }
            } else if (ev.type == MotionNotify) {
                int x = ev.xmotion.x, y = ev.xmotion.y;
                if (warp_pending && x == ww / 2 && y == wh / 2) { warp_pending = 0; last_x = x; last_y = y; continue; }
                if (last_x >= 0) { sec_dx += x - last_x; sec_dy += y - last_y; }
                last_x = x; last_y = y; moves++; sec_moves++;
                /* keep the pointer away from the edges, as a game holding the mouse for its camera does */
                if (x < ww / 8 || x > ww * 7 / 8 || y < wh / 8 || y > wh * 7 / 8) {
                    XWarpPointer(dpy, None, win, 0, 0, 0, 0, ww / 2, wh / 2); warp_pending = 1;
                }
            } else if (ev.type == FocusIn || ev.type == FocusOut) {
                logmsg("window %s the input focus", ev.type == FocusIn ? "got" : "lost");
            } else if (ev.type == ClientMessage && (Atom)ev.xclient.data.l[0] == wm_delete) {
                logmsg("window closed"); quit_sig = -1;
            } else if (ev.type == ConfigureNotify) {
                ww = ev.xconfigure.width; wh = ev.xconfigure.height;
            }
        }
        long long t = now_ticks();
        if (sec_moves && t - last_report >= 10000000LL) {
            logmsg("input: %lld mouse moves, dx %+lld dy %+lld (moves %lld)", sec_moves, sec_dx, sec_dy, moves);
            sec_moves = sec_dx = sec_dy = 0; last_report = t;
        }
        if (quit_sig) break;

        /* render one frame: CPU work, frame limiter wait, then Present blocks while the GPU finishes */
        double gpu = m.gpu_ms * (1 + jitter(0.06)), cpu = m.cpu_ms * (1 + jitter(0.06));
        double work = fmax(gpu, cpu);
        double frame = m.cap_ms > work ? m.cap_ms * (1 + jitter(0.01)) : work;
        if (t - plan > 500000LL) plan = t;   /* more than 50 ms behind: start over from now */
        long long cpu_start = plan;
        double limiter = frame - work;
        sleep_until(cpu_start + (long long)((cpu + limiter) * 10000));
        long long present_start = now_ticks();
        if (dpy) {   /* draw a little */
            char txt[160];
            XSetForeground(dpy, gc, (frames * 2) % 256 << 8 | 0x202020);
            XFillRectangle(dpy, win, gc, 20, 20, 560, 70);
            XSetForeground(dpy, gc, 0xffffff);
            snprintf(txt, sizeof txt, "ZALRELIA stand-in  %.1f fps target  frame %lld", 1000.0 / m.frame_ms, frames);
            XDrawString(dpy, win, gc, 30, 45, txt, (int)strlen(txt));
            snprintf(txt, sizeof txt, "keys %lld  mouse moves %lld  clicks %lld  wheel %lld", keys, moves, clicks, wheel);
            XDrawString(dpy, win, gc, 30, 70, txt, (int)strlen(txt));
            XFlush(dpy);
        }
        sleep_until(cpu_start + (long long)(frame * 10000));
        long long present_end = now_ticks();
        plan = cpu_start + (long long)(frame * 10000);
        char line[160];
        int n = snprintf(line, sizeof line, "%lld %lld %lld %.3f %.3f\n", cpu_start, present_start, present_end, gpu, cpu);
        if (write(ffd, line, n) < 0) {}
        frames++;
    }

    logmsg("quitting (%s) after %lld frames; input totals: keys %lld, mouse moves %lld, clicks %lld, wheel steps %lld",
           quit_sig == SIGTERM ? "SIGTERM" : quit_sig == SIGINT ? "SIGINT" : quit_sig == SIGHUP ? "SIGHUP" : "window closed",
           frames, keys, moves, clicks, wheel);
    close(ffd);
    save_ini();
    saves(1);
    if (dpy) XCloseDisplay(dpy);
    logmsg("exit 0");
    if (logfp) fclose(logfp);
    return 0;
}
