MODULE MainModule
    PROC main()
        MoveAbsJ [[-15,25,0,0,0,0],[9E9,9E9,9E9,9E9,9E9,9E9]]\NoEOffs, v1000, fine, tool0;
    ENDPROC
ENDMODULE
