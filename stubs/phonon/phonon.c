/*
 * Stand-in for Steam Audio's native library "phonon": a plain first-order
 * ambisonic-to-stereo decode, no HRTF.  It exists so that the app's spatial path
 * (src/Sculpt/Spatial/BinauralDecoder.cs) runs where the real library can't be had.
 * Written from the C# declarations in BinauralDecoder.cs, which are its contract;
 * it exports only the functions that code calls.
 *
 * The decode: two virtual cardioid microphones facing the listener's left and right,
 * built from ACN channels 0-3 (W, Y, Z, X) of the bed.  The bed is encoded as in
 * Ambisonics.cs: orthonormal (N3D times 1/sqrt(4*pi)), axes x ahead, y left, z up.
 * Higher orders are ignored.  The gains ramp across a frame when the head turns.
 */
#include <math.h>
#include <stdint.h>
#include <stdlib.h>

enum { OK = 0, FAILED = 1, NO_MEMORY = 2 };

typedef struct { float x, y, z; } Vec3;
typedef struct { int32_t numChannels, numSamples; float **data; } AudioBuffer;
typedef struct { int32_t samplingRate, frameSize; } AudioSettings;
typedef struct {
    uint32_t version;
    void *logCallback, *allocateCallback, *freeCallback;
    int32_t simdLevel, flags;
} ContextSettings;
typedef struct { Vec3 right, up, ahead, origin; } CoordinateSpace3;
typedef struct { int32_t order; void *hrtf; CoordinateSpace3 orientation; int32_t binaural; } DecodeParams;
typedef struct { int32_t type, numSpeakers; void *speakers; } SpeakerLayout;
typedef struct { SpeakerLayout speakerLayout; void *hrtf; int32_t maxOrder; } DecodeSettings;
typedef struct {
    int32_t type;
    const char *sofaFileName;
    const void *sofaData;
    int32_t sofaDataSize;
    float volume;
    int32_t normType;
} HrtfSettings;

typedef struct { uint32_t version; } Context;
typedef struct { float volume; } Hrtf;
typedef struct {
    int primed;         /* 0 until the first apply after create or reset */
    float left[4], right[4]; /* last frame's gains for ACN channels 0-3 */
} Effect;

/* Orthonormal channel -> unit-amplitude component: 1/Norm for W, 1/(Norm*sqrt 3) for Y, Z, X. */
#define INV_NORM 3.5449077018110318f  /* sqrt(4*pi) */
#define INV_NORM1 2.0466534158929770f /* sqrt(4*pi/3) */

int iplContextCreate(ContextSettings *settings, void **context)
{
    if (!settings || !context) return FAILED;
    Context *c = malloc(sizeof *c);
    if (!c) return NO_MEMORY;
    c->version = settings->version; /* any version is accepted */
    *context = c;
    return OK;
}

void iplContextRelease(void **context)
{
    if (!context) return;
    free(*context);
    *context = NULL;
}

int iplHRTFCreate(void *context, AudioSettings *audio, HrtfSettings *settings, void **hrtf)
{
    if (!context || !audio || !settings || !hrtf) return FAILED;
    Hrtf *h = malloc(sizeof *h);
    if (!h) return NO_MEMORY;
    h->volume = settings->volume;
    *hrtf = h;
    return OK;
}

void iplHRTFRelease(void **hrtf)
{
    if (!hrtf) return;
    free(*hrtf);
    *hrtf = NULL;
}

int iplAmbisonicsDecodeEffectCreate(void *context, AudioSettings *audio, DecodeSettings *settings, void **effect)
{
    if (!context || !audio || !settings || !effect || settings->maxOrder < 0) return FAILED;
    *effect = calloc(1, sizeof(Effect));
    return *effect ? OK : NO_MEMORY;
}

void iplAmbisonicsDecodeEffectRelease(void **effect)
{
    if (!effect) return;
    free(*effect);
    *effect = NULL;
}

void iplAmbisonicsDecodeEffectReset(void *effect)
{
    if (effect) ((Effect *)effect)->primed = 0;
}

int iplAmbisonicsDecodeEffectApply(void *effect, DecodeParams *p, AudioBuffer *in, AudioBuffer *out)
{
    Effect *e = effect;
    if (!e || !p || !in || !out || !in->data || !out->data || in->numChannels < 1 || out->numChannels < 2)
        return FAILED;
    int n = in->numSamples < out->numSamples ? in->numSamples : out->numSamples;
    int chans = (p->order >= 1 && in->numChannels >= 4) ? 4 : 1;

    /* The listener's right ear in the app's frame (x right, y up, -z ahead), then in the
     * bed's ambisonic axes (x ahead = -z, y left = -x, z up = y). */
    Vec3 r = p->orientation.right;
    float len = sqrtf(r.x * r.x + r.y * r.y + r.z * r.z);
    if (len < 1e-6f) { r.x = 1; r.y = r.z = 0; len = 1; }
    float ax = -r.z / len, ay = -r.x / len, az = r.y / len;

    /* Cardioid facing d: 0.5 * (W' + d.(X', Y', Z')); right faces +a, left faces -a. */
    float gl[4], gr[4];
    float v = p->hrtf ? ((Hrtf *)p->hrtf)->volume : 1.0f;
    gl[0] = gr[0] = v * 0.5f * INV_NORM;
    float d[3] = { ay, az, ax }; /* ACN 1, 2, 3 = Y, Z, X */
    for (int c = 1; c < 4; c++) {
        gr[c] = v * 0.5f * INV_NORM1 * d[c - 1];
        gl[c] = -gr[c];
    }
    if (!e->primed) {
        for (int c = 0; c < 4; c++) { e->left[c] = gl[c]; e->right[c] = gr[c]; }
        e->primed = 1;
    }

    float *L = out->data[0], *R = out->data[1];
    for (int i = 0; i < n; i++) L[i] = R[i] = 0;
    for (int c = 0; c < chans; c++) {
        const float *x = in->data[c];
        float l0 = e->left[c], r0 = e->right[c];
        float ls = (gl[c] - l0) / (n > 0 ? n : 1), rs = (gr[c] - r0) / (n > 0 ? n : 1);
        for (int i = 0; i < n; i++) {
            L[i] += x[i] * (l0 + ls * (i + 1));
            R[i] += x[i] * (r0 + rs * (i + 1));
        }
    }
    for (int c = 0; c < 4; c++) { e->left[c] = gl[c]; e->right[c] = gr[c]; }
    for (int ch = 2; ch < out->numChannels; ch++)
        for (int i = 0; i < n; i++) out->data[ch][i] = 0;
    return OK;
}
