/*
 * Stand-in for the camera vendor's native device SDK (XCloudSDK.dll), which cannot be had here.
 * It exports only the entry points that DeviceDetailServices calls, with the signatures and the
 * callback shape that src/WelbeTia/Services/XCloudSDK.cs declares, so that LAN discovery and the
 * trial logins run for real off Windows.
 *
 * Its LAN is the text file named by the environment variable XCLOUDSDK_LAN, read at each search:
 * one camera a line, its password, a tab, and the JSON object with which it answers a search.
 *
 * Built by the test project: gcc -shared -fPIC -o XCloudSDK.dll xcloudsdk.c -lpthread
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ESXSDK_DEV_LOGIN 12001
#define ESXSDK_ON_SEARCH_DEVICES 13001
#define MAX_USERS 16
#define MAX_PASSWORDS 256
#define ERR_LOGIN_REFUSED (-11301)

typedef int (*XsdkMessageCallback)(int hObject, int nMsgId, int nParam1, int nParam2, int nParam3,
                                   const char *szString, void *pObject, int64_t lParam, int nSeq,
                                   void *pUserData, void *pMsg);

struct user { XsdkMessageCallback callback; void *user_data; };
struct password { char *dev_id; char *pwd; };

static struct user users[MAX_USERS];
static struct password passwords[MAX_PASSWORDS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* One pending callback, sent from its own thread a little after the call that asked for it. */
struct message { int h_user; int msg_id; int param1; int seq; char *text; };

static char *dup_string(const char *s) {
    size_t n = strlen(s) + 1;
    char *copy = malloc(n);
    memcpy(copy, s, n);
    return copy;
}

/* The whole LAN file, or NULL when there is none. */
static char *read_lan(void) {
    const char *path = getenv("XCLOUDSDK_LAN");
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc(size + 1);
    size_t got = fread(text, 1, size, f);
    text[got] = '\0';
    fclose(f);
    return text;
}

/* Calls fn(password, json, arg) for each camera line; stops when fn returns non-zero. */
static int each_camera(char *lan, int (*fn)(const char *, const char *, void *), void *arg) {
    char *rest = NULL;
    for (char *line = strtok_r(lan, "\r\n", &rest); line; line = strtok_r(NULL, "\r\n", &rest)) {
        char *tab = strchr(line, '\t');
        if (!tab) continue;
        *tab = '\0';
        int r = fn(line, tab + 1, arg);
        if (r) return r;
    }
    return 0;
}

static void *send_message(void *arg) {
    struct message *m = arg;
    usleep(50 * 1000);
    pthread_mutex_lock(&lock);
    struct user u = (m->h_user > 0 && m->h_user <= MAX_USERS) ? users[m->h_user - 1] : (struct user){0};
    pthread_mutex_unlock(&lock);
    if (u.callback)
        u.callback(m->h_user, m->msg_id, m->param1, 0, 0, m->text, m->text, 0, m->seq, u.user_data, NULL);
    free(m->text);
    free(m);
    return NULL;
}

static void post(int h_user, int msg_id, int param1, int seq, char *text) {
    struct message *m = malloc(sizeof *m);
    *m = (struct message){ h_user, msg_id, param1, seq, text };
    pthread_t thread;
    pthread_create(&thread, NULL, send_message, m);
    pthread_detach(thread);
}

int XCloudSDK_Init(const char *sJsonParam) {
    (void)sJsonParam;
    return 0;
}

int XCloudSDK_RegisterCallback(XsdkMessageCallback pMsgCallback, void *pUserData) {
    pthread_mutex_lock(&lock);
    int handle = -1;
    for (int i = 0; i < MAX_USERS && handle < 0; i++)
        if (!users[i].callback) {
            users[i] = (struct user){ pMsgCallback, pUserData };
            handle = i + 1;
        }
    pthread_mutex_unlock(&lock);
    return handle;
}

void XCloudSDK_UnRegister(int hUser) {
    pthread_mutex_lock(&lock);
    if (hUser > 0 && hUser <= MAX_USERS)
        users[hUser - 1] = (struct user){0};
    pthread_mutex_unlock(&lock);
}

struct array { char *text; size_t length; };

static int append_camera(const char *password, const char *json, void *arg) {
    (void)password;
    struct array *a = arg;
    size_t n = strlen(json);
    a->text = realloc(a->text, a->length + n + 3);
    if (a->length > 1) a->text[a->length++] = ',';
    memcpy(a->text + a->length, json, n);
    a->length += n;
    a->text[a->length] = '\0';
    return 0;
}

/* Answers once with every camera of the LAN as one JSON array. */
int XCloudSDK_Device_SearchDevices(int hUser, int nSearchTime, int nSeq) {
    (void)nSearchTime;
    struct array a = { dup_string("["), 1 };
    char *lan = read_lan();
    if (lan) each_camera(lan, append_camera, &a);
    free(lan);
    a.text = realloc(a.text, a.length + 2);
    strcpy(a.text + a.length, "]");
    post(hUser, ESXSDK_ON_SEARCH_DEVICES, 0, nSeq, a.text);
    return 0;
}

int XCloudSDK_Device_SetLocalUserNameAndPwd(const char *szDevId, const char *szUser, const char *szPwd) {
    (void)szUser;
    pthread_mutex_lock(&lock);
    int slot = -1;
    for (int i = 0; i < MAX_PASSWORDS; i++) {
        if (passwords[i].dev_id && strcmp(passwords[i].dev_id, szDevId) == 0) { slot = i; break; }
        if (!passwords[i].dev_id && slot < 0) slot = i;
    }
    if (slot >= 0) {
        free(passwords[slot].dev_id);
        free(passwords[slot].pwd);
        passwords[slot] = (struct password){ dup_string(szDevId), dup_string(szPwd ? szPwd : "") };
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

struct login { const char *quoted_id; const char *pwd; };

/* 0 when the camera holds the id as a quoted value and has the remembered password. */
static int check_login(const char *password, const char *json, void *arg) {
    struct login *l = arg;
    if (!strstr(json, l->quoted_id)) return 0;
    return strcmp(password, l->pwd) == 0 ? 1 : ERR_LOGIN_REFUSED;
}

int XCloudSDK_Device_DevLogin(int hUser, const char *szDevId, int nSeq) {
    char *quoted = malloc(strlen(szDevId) + 3);
    sprintf(quoted, "\"%s\"", szDevId);

    pthread_mutex_lock(&lock);
    const char *remembered = "";
    for (int i = 0; i < MAX_PASSWORDS; i++)
        if (passwords[i].dev_id && strcmp(passwords[i].dev_id, szDevId) == 0) remembered = passwords[i].pwd;
    char *pwd = dup_string(remembered);
    pthread_mutex_unlock(&lock);

    struct login l = { quoted, pwd };
    char *lan = read_lan();
    int found = lan ? each_camera(lan, check_login, &l) : 0;
    free(lan);
    free(quoted);
    free(pwd);

    post(hUser, ESXSDK_DEV_LOGIN, found == 1 ? 0 : ERR_LOGIN_REFUSED, nSeq, dup_string(""));
    return 0;
}

int XCloudSDK_Device_DevLogout(const char *szDevId) {
    (void)szDevId;
    return 0;
}
