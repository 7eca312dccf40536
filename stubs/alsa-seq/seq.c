/* A stand-in for libasound.so.2 (ALSA) on machines without a sequencer device (/dev/snd/seq); it
 * is not the real library. It holds one in-process sequencer with just the snd_seq_* calls that
 * src/Audio/MidiInputAlsa.cs makes, and a MIDI source that plays what a run writes to a file.
 *
 * Clients: 0 "System" (port 1, the announcements), 20 "stand-in MIDI source" (port 0), 24
 * "stand-in MIDI source 2" (port 0) while it is plugged in, and 128, 129 ... for each snd_seq_open.
 *
 * Events: snd_seq_event_input reads the file named by $ALSA_STANDIN_EVENTS as it grows (a FIFO
 * works too; the variable is looked up until the file opens), one line at a time:
 *   90 3C 64      one whole MIDI channel message in hex from source 1 (no running status)
 *   2: 90 3C 64   the same from source 2 (or 1:), while that source is plugged in
 *   plug          source 2 appears (plug 1: source 1), announced by a PORT_START event from System:1
 *   unplug        source 2 goes (unplug 1: source 1): its subscriptions end, announced by PORT_EXIT
 * Each line becomes one snd_seq_event_t for the reader whose client has a port subscribed to the
 * sender; other events are dropped, as the sequencer drops events that nobody subscribed to.
 *
 * SDL2 and libsndio link to libasound's PCM and raw MIDI calls, which the loader binds when they
 * load; those names are here too and answer -ENODEV, as this machine has no sound card.
 */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { unsigned char client, port; } snd_seq_addr_t;

/* snd_seq_event_t: the fixed 28 bytes the reader copies out. */
typedef struct {
  unsigned char type, flags, tag, queue;
  unsigned int time[2];
  snd_seq_addr_t source, dest;
  union {
    struct { unsigned char channel, note, velocity, off_velocity; unsigned int duration; } note;
    struct { unsigned char channel, unused[3]; unsigned int param; int value; } control;
    snd_seq_addr_t addr;
  } data;
} snd_seq_event_t;
_Static_assert(sizeof(snd_seq_event_t) == 28, "snd_seq_event_t is 28 bytes");

enum { NOTEON = 6, NOTEOFF = 7, KEYPRESS = 8, CONTROLLER = 10, PGMCHANGE = 11, CHANPRESS = 12,
       PITCHBEND = 13, PORT_START = 63, PORT_EXIT = 64 };
enum { CAP_READ = 0x01, CAP_SUBS_READ = 0x20 };

/* A client with at most one port (-1: none yet). */
typedef struct { int id, port, live; unsigned caps; char name[64], port_name[64]; } client_t;

typedef struct snd_seq { client_t *self; snd_seq_event_t ev; } snd_seq_t;
typedef struct { int client; char name[64]; } snd_seq_client_info_t;
typedef struct { int client, port; unsigned caps; char name[64]; } snd_seq_port_info_t;
typedef struct { snd_seq_addr_t sender, dest; } snd_seq_port_subscribe_t;

#define MAX_CLIENTS 16
#define MAX_SUBS 32
static client_t clients[MAX_CLIENTS] = {
  { 0, 1, 1, CAP_READ | CAP_SUBS_READ, "System", "Announce" },
  { 20, 0, 1, CAP_READ | CAP_SUBS_READ, "stand-in MIDI source", "stand-in MIDI source" },
  { 24, 0, 0, CAP_READ | CAP_SUBS_READ, "stand-in MIDI source 2", "stand-in MIDI source 2" },
};
static client_t *const source1 = &clients[1], *const source2 = &clients[2];
static int nclients = 3, next_id = 128;
static snd_seq_port_subscribe_t subs[MAX_SUBS];
static int nsubs;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static client_t *find(int id) {
  for (int i = 0; i < nclients; i++)
    if (clients[i].id == id && clients[i].live) return &clients[i];
  return NULL;
}

static void drop_subs(int id) {
  for (int i = nsubs - 1; i >= 0; i--)
    if (subs[i].sender.client == id || subs[i].dest.client == id) subs[i] = subs[--nsubs];
}

static int sub_index(const snd_seq_port_subscribe_t *s) {
  for (int i = 0; i < nsubs; i++)
    if (!memcmp(&subs[i], s, sizeof *s)) return i;
  return -1;
}

int snd_seq_open(snd_seq_t **handle, const char *name, int streams, int mode) {
  (void)name; (void)streams; (void)mode;
  pthread_mutex_lock(&lock);
  client_t *c = nclients < MAX_CLIENTS ? &clients[nclients++] : NULL;
  if (c) *c = (client_t){ .id = next_id++, .port = -1, .live = 1 };
  pthread_mutex_unlock(&lock);
  if (!c) return -ENOMEM;
  snprintf(c->name, sizeof c->name, "Client-%d", c->id);
  *handle = calloc(1, sizeof **handle);
  (*handle)->self = c;
  return 0;
}

int snd_seq_close(snd_seq_t *h) {
  pthread_mutex_lock(&lock);
  h->self->live = 0;
  drop_subs(h->self->id);
  pthread_mutex_unlock(&lock);
  free(h);
  return 0;
}

int snd_seq_set_client_name(snd_seq_t *h, const char *name) {
  pthread_mutex_lock(&lock);
  snprintf(h->self->name, sizeof h->self->name, "%s", name);
  pthread_mutex_unlock(&lock);
  return 0;
}

int snd_seq_client_id(snd_seq_t *h) { return h->self->id; }

int snd_seq_create_simple_port(snd_seq_t *h, const char *name, unsigned caps, unsigned type) {
  (void)type;
  pthread_mutex_lock(&lock);
  int port = h->self->port < 0 ? 0 : -ENOMEM;
  if (port == 0) {
    h->self->port = 0;
    h->self->caps = caps;
    snprintf(h->self->port_name, sizeof h->self->port_name, "%s", name);
  }
  pthread_mutex_unlock(&lock);
  return port;
}

const char *snd_strerror(int err) { return strerror(err < 0 ? -err : err); }

/* ----- clients and ports ----- */

int snd_seq_client_info_malloc(snd_seq_client_info_t **info) { return (*info = calloc(1, sizeof **info)) ? 0 : -ENOMEM; }
void snd_seq_client_info_free(snd_seq_client_info_t *info) { free(info); }
void snd_seq_client_info_set_client(snd_seq_client_info_t *info, int client) { info->client = client; }
int snd_seq_client_info_get_client(const snd_seq_client_info_t *info) { return info->client; }
const char *snd_seq_client_info_get_name(snd_seq_client_info_t *info) { return info->name; }

int snd_seq_query_next_client(snd_seq_t *h, snd_seq_client_info_t *info) {
  (void)h;
  pthread_mutex_lock(&lock);
  client_t *next = NULL;
  for (int i = 0; i < nclients; i++)
    if (clients[i].live && clients[i].id > info->client && (!next || clients[i].id < next->id)) next = &clients[i];
  if (next) {
    info->client = next->id;
    strcpy(info->name, next->name);
  }
  pthread_mutex_unlock(&lock);
  return next ? 0 : -ENOENT;
}

int snd_seq_port_info_malloc(snd_seq_port_info_t **info) { return (*info = calloc(1, sizeof **info)) ? 0 : -ENOMEM; }
void snd_seq_port_info_free(snd_seq_port_info_t *info) { free(info); }
void snd_seq_port_info_set_client(snd_seq_port_info_t *info, int client) { info->client = client; }
void snd_seq_port_info_set_port(snd_seq_port_info_t *info, int port) { info->port = port; }
int snd_seq_port_info_get_port(const snd_seq_port_info_t *info) { return info->port; }
const char *snd_seq_port_info_get_name(const snd_seq_port_info_t *info) { return info->name; }
unsigned snd_seq_port_info_get_capability(const snd_seq_port_info_t *info) { return info->caps; }

int snd_seq_query_next_port(snd_seq_t *h, snd_seq_port_info_t *info) {
  (void)h;
  pthread_mutex_lock(&lock);
  client_t *c = find(info->client);
  int found = c && c->port > info->port;
  if (found) {
    info->port = c->port;
    info->caps = c->caps;
    strcpy(info->name, c->port_name);
  }
  pthread_mutex_unlock(&lock);
  return found ? 0 : -ENOENT;
}

/* ----- subscriptions ----- */

int snd_seq_port_subscribe_malloc(snd_seq_port_subscribe_t **sub) { return (*sub = calloc(1, sizeof **sub)) ? 0 : -ENOMEM; }
void snd_seq_port_subscribe_free(snd_seq_port_subscribe_t *sub) { free(sub); }
void snd_seq_port_subscribe_set_sender(snd_seq_port_subscribe_t *sub, const snd_seq_addr_t *a) { sub->sender = *a; }
void snd_seq_port_subscribe_set_dest(snd_seq_port_subscribe_t *sub, const snd_seq_addr_t *a) { sub->dest = *a; }

int snd_seq_subscribe_port(snd_seq_t *h, snd_seq_port_subscribe_t *sub) {
  (void)h;
  pthread_mutex_lock(&lock);
  client_t *from = find(sub->sender.client), *to = find(sub->dest.client);
  int r = !from || from->port != sub->sender.port || !to || to->port != sub->dest.port ? -ENXIO
        : sub_index(sub) >= 0 ? -EBUSY
        : nsubs == MAX_SUBS ? -ENOMEM : 0;
  if (r == 0) subs[nsubs++] = *sub;
  pthread_mutex_unlock(&lock);
  return r;
}

int snd_seq_unsubscribe_port(snd_seq_t *h, snd_seq_port_subscribe_t *sub) {
  (void)h;
  pthread_mutex_lock(&lock);
  int i = sub_index(sub);
  if (i >= 0) subs[i] = subs[--nsubs];
  pthread_mutex_unlock(&lock);
  return i >= 0 ? 0 : -ENOENT;
}

/* ----- events ----- */

/* Turns one line into h->ev (the lock is held); 1 when it goes to this reader. */
static int make_event(snd_seq_t *h, const char *line) {
  snd_seq_event_t *e = &h->ev;
  memset(e, 0, sizeof *e);
  int plug = !strncmp(line, "plug", 4);
  if (plug || !strncmp(line, "unplug", 6)) {
    client_t *s = atoi(line + (plug ? 4 : 6)) == 1 ? source1 : source2;
    if (s->live == plug) return 0;
    s->live = plug;
    if (!plug) drop_subs(s->id);
    e->type = plug ? PORT_START : PORT_EXIT;
    e->source = (snd_seq_addr_t){ 0, 1 };
    e->data.addr = (snd_seq_addr_t){ (unsigned char)s->id, (unsigned char)s->port };
  } else {
    client_t *from = source1;
    if (line[0] && line[1] == ':') { from = line[0] == '2' ? source2 : source1; line += 2; }
    unsigned char b[3] = { 0 };
    char *end;
    int n = 0;
    for (; n < 3; n++, line = end) {
      b[n] = (unsigned char)strtoul(line, &end, 16);
      if (end == line) break;
    }
    if (!from->live || n == 0) return 0;
    e->source = (snd_seq_addr_t){ (unsigned char)from->id, (unsigned char)from->port };
    e->data.note.channel = b[0] & 15;
    switch (b[0] & 0xF0) {
      case 0x80: case 0x90: case 0xA0:
        e->type = (b[0] & 0xF0) == 0x90 ? NOTEON : (b[0] & 0xF0) == 0x80 ? NOTEOFF : KEYPRESS;
        e->data.note.note = b[1];
        e->data.note.velocity = b[2];
        break;
      case 0xB0: e->type = CONTROLLER; e->data.control.param = b[1]; e->data.control.value = b[2]; break;
      case 0xC0: e->type = PGMCHANGE; e->data.control.value = b[1]; break;
      case 0xD0: e->type = CHANPRESS; e->data.control.value = b[1]; break;
      case 0xE0: e->type = PITCHBEND; e->data.control.value = (b[2] << 7 | b[1]) - 8192; break;
      default: return 0;
    }
  }
  for (int i = 0; i < nsubs; i++)
    if (subs[i].sender.client == e->source.client && subs[i].sender.port == e->source.port
        && subs[i].dest.client == h->self->id) {
      e->dest = subs[i].dest;
      return 1;
    }
  return 0;
}

static FILE *events;
static char line[256];
static int len;

/* Blocks until a line gives this reader an event; returns 0 (no more events buffered). */
int snd_seq_event_input(snd_seq_t *h, snd_seq_event_t **ev) {
  for (;;) {
    if (!events) {
      const char *path = getenv("ALSA_STANDIN_EVENTS");
      if (!path || !(events = fopen(path, "r"))) { usleep(50000); continue; }
    }
    int c = fgetc(events);
    if (c == EOF) { clearerr(events); usleep(10000); continue; }
    if (c != '\n') { if (len < (int)sizeof line - 1) line[len++] = (char)c; continue; }
    line[len] = 0;
    len = 0;
    pthread_mutex_lock(&lock);
    int mine = make_event(h, line);
    pthread_mutex_unlock(&lock);
    if (mine) { *ev = &h->ev; return 0; }
  }
}

/* ----- no sound card: the PCM and raw MIDI names SDL2 and libsndio bind at load ----- */

#define NODEV(f) long f(void) { return -ENODEV; }
NODEV(snd_device_name_free_hint) NODEV(snd_device_name_get_hint) NODEV(snd_device_name_hint)
NODEV(snd_output_stdio_attach) NODEV(snd_pcm_avail_update) NODEV(snd_pcm_chmap_print)
NODEV(snd_pcm_close) NODEV(snd_pcm_drop) NODEV(snd_pcm_dump) NODEV(snd_pcm_get_chmap)
NODEV(snd_pcm_hw_free) NODEV(snd_pcm_hw_params) NODEV(snd_pcm_hw_params_any)
NODEV(snd_pcm_hw_params_copy) NODEV(snd_pcm_hw_params_get_buffer_size)
NODEV(snd_pcm_hw_params_get_channels) NODEV(snd_pcm_hw_params_set_access)
NODEV(snd_pcm_hw_params_set_channels) NODEV(snd_pcm_hw_params_set_channels_near)
NODEV(snd_pcm_hw_params_set_format) NODEV(snd_pcm_hw_params_set_period_size_integer)
NODEV(snd_pcm_hw_params_set_period_size_near) NODEV(snd_pcm_hw_params_set_periods_first)
NODEV(snd_pcm_hw_params_set_periods_integer) NODEV(snd_pcm_hw_params_set_periods_min)
NODEV(snd_pcm_hw_params_set_periods_near) NODEV(snd_pcm_hw_params_set_rate_near)
NODEV(snd_pcm_hw_params_set_rate_resample) NODEV(snd_pcm_hw_params_sizeof)
NODEV(snd_pcm_hw_params_test_channels) NODEV(snd_pcm_hw_params_test_format)
NODEV(snd_pcm_hw_params_test_rate) NODEV(snd_pcm_link) NODEV(snd_pcm_nonblock) NODEV(snd_pcm_open)
NODEV(snd_pcm_poll_descriptors) NODEV(snd_pcm_poll_descriptors_revents) NODEV(snd_pcm_prepare)
NODEV(snd_pcm_readi) NODEV(snd_pcm_recover) NODEV(snd_pcm_reset) NODEV(snd_pcm_start)
NODEV(snd_pcm_state) NODEV(snd_pcm_sw_params) NODEV(snd_pcm_sw_params_current)
NODEV(snd_pcm_sw_params_set_avail_min) NODEV(snd_pcm_sw_params_set_period_event)
NODEV(snd_pcm_sw_params_set_start_threshold) NODEV(snd_pcm_sw_params_set_stop_threshold)
NODEV(snd_pcm_sw_params_sizeof) NODEV(snd_pcm_unlink) NODEV(snd_pcm_wait) NODEV(snd_pcm_writei)
NODEV(snd_rawmidi_close) NODEV(snd_rawmidi_drain) NODEV(snd_rawmidi_open)
NODEV(snd_rawmidi_poll_descriptors) NODEV(snd_rawmidi_poll_descriptors_count)
NODEV(snd_rawmidi_poll_descriptors_revents) NODEV(snd_rawmidi_read) NODEV(snd_rawmidi_write)
