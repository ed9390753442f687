; STAND-IN for the patcher's first word-wrap routine (resource "wordwrap"). The real routine is
; code built against the game, which can't be had here. This one only has what Form1 relies on:
; .text as its first section, the placeholder calls (E8 00 00 00 00) in the order of Form1's
; funclocs, a two-byte instruction after the first call (Form1 puts NOPs there), and one
; mov [ebp-0x18] whose E8 Form1 must not take for a call. It does no word wrapping.
; Remake: nasm -f win32 stubs/wordwrap.asm -o stubs/wordwrap.obj
%ifndef LAST_CALL
%define LAST_CALL font_width
%endif
bits 32
extern alloc_mem, local_alloc_def, strlen, free_mem, some_lib_func, init_string_data, LAST_CALL
section .text code
global wordwrap
wordwrap:
    push ebp
    mov ebp, esp
    sub esp, 0x20
    call alloc_mem
    mov esi, eax
    mov dword [ebp-0x18], 0
    call local_alloc_def
    call strlen
    call free_mem
    call strlen
    call some_lib_func
    call local_alloc_def
    call init_string_data
    call LAST_CALL
    leave
    ret
