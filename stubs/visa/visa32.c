/*
 * Stand-in for a VISA library (none can be had here), built as libvisa32.Dll.so so that Mono loads
 * it for [DllImport("visa32.Dll")]. It serves viOpenDefaultRM, viOpen, viClose and viGetAttribute
 * over simulated instruments read from the file that the environment variable VISA_SIM_FILE names:
 * one instrument a line, "resource name;manufacturer;model"; lines starting with '#' are comments.
 * As VISA does, an unknown resource gives an error status and session 0, an attribute that is not
 * held gives VI_ERROR_NSUP_ATTR, and an invalid session gives an error without touching the buffer.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned int ViStatus;
typedef int ViSession;

#define VI_SUCCESS 0u
#define VI_ERROR_INV_OBJECT 0xBFFF000Eu
#define VI_ERROR_RSRC_NFOUND 0xBFFF0011u
#define VI_ERROR_NSUP_ATTR 0xBFFF001Du
#define VI_ATTR_MANF_NAME 0xBFFF0072u
#define VI_ATTR_MODEL_NAME 0xBFFF0077u

#define RM_SESSION 1
#define MAX_SESSIONS 64
#define FIELD 256

struct instrument {
    char manufacturer[FIELD];
    char model[FIELD];
};

/* Session n (2 and up) is sessions[n - 2]; an unused slot is NULL. */
static struct instrument *sessions[MAX_SESSIONS];
static int rm_open;

static void copy_field(char *dest, const char *src)
{
    strncpy(dest, src ? src : "", FIELD - 1);
    dest[FIELD - 1] = '\0';
}

/* Finds the resource in the file; fills the instrument and returns 1 when it is there. */
static int find_instrument(const char *name, struct instrument *found)
{
    const char *path = getenv("VISA_SIM_FILE");
    char line[1024];
    FILE *file;
    int ret = 0;

    if (path == NULL || (file = fopen(path, "r")) == NULL) {
        return 0;
    }
    while (!ret && fgets(line, sizeof line, file) != NULL) {
        char *fields[3] = { line, NULL, NULL };
        int i;

        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '#' || line[0] == '\0') {
            continue;
        }
        for (i = 1; i < 3 && fields[i - 1] != NULL; i++) {
            char *sep = strchr(fields[i - 1], ';');
            if (sep != NULL) {
                *sep = '\0';
                fields[i] = sep + 1;
            }
        }
        if (strcmp(fields[0], name) == 0) {
            copy_field(found->manufacturer, fields[1]);
            copy_field(found->model, fields[2]);
            ret = 1;
        }
    }
    fclose(file);
    return ret;
}

static struct instrument *get_session(ViSession vi)
{
    return (vi >= 2 && vi < MAX_SESSIONS + 2) ? sessions[vi - 2] : NULL;
}

ViStatus viOpenDefaultRM(ViSession *vi)
{
    rm_open = 1;
    *vi = RM_SESSION;
    return VI_SUCCESS;
}

ViStatus viOpen(ViSession sesn, const char *name, int mode, int timeout, ViSession *vi)
{
    struct instrument found;
    int i;

    *vi = 0;
    if (sesn != RM_SESSION || !rm_open) {
        return VI_ERROR_INV_OBJECT;
    }
    if (name == NULL || !find_instrument(name, &found)) {
        return VI_ERROR_RSRC_NFOUND;
    }
    for (i = 0; i < MAX_SESSIONS; i++) {
        if (sessions[i] == NULL) {
            sessions[i] = malloc(sizeof found);
            if (sessions[i] == NULL) {
                return VI_ERROR_INV_OBJECT;
            }
            *sessions[i] = found;
            *vi = i + 2;
            return VI_SUCCESS;
        }
    }
    return VI_ERROR_INV_OBJECT;
}

ViStatus viClose(ViSession vi)
{
    if (vi == RM_SESSION && rm_open) {
        rm_open = 0;
        return VI_SUCCESS;
    }
    if (get_session(vi) == NULL) {
        return VI_ERROR_INV_OBJECT;
    }
    free(sessions[vi - 2]);
    sessions[vi - 2] = NULL;
    return VI_SUCCESS;
}

ViStatus viGetAttribute(ViSession vi, unsigned int attribute, void *value)
{
    struct instrument *inst = get_session(vi);
    const char *text;

    if (inst == NULL) {
        return VI_ERROR_INV_OBJECT;
    }
    if (attribute == VI_ATTR_MANF_NAME) {
        text = inst->manufacturer;
    } else if (attribute == VI_ATTR_MODEL_NAME) {
        text = inst->model;
    } else {
        return VI_ERROR_NSUP_ATTR;
    }
    if (text[0] == '\0') {
        return VI_ERROR_NSUP_ATTR;
    }
    strcpy((char *)value, text);
    return VI_SUCCESS;
}
