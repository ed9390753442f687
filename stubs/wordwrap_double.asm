; STAND-IN for the patcher's second word-wrap routine (resource "wordwrap_double"): the same as
; wordwrap.asm, but its last call goes to init_planewidth_shop, as in Form1's second funclocs.
; Remake: nasm -f win32 -I stubs/ stubs/wordwrap_double.asm -o stubs/wordwrap_double.obj
%define LAST_CALL init_planewidth_shop
%include "wordwrap.asm"
