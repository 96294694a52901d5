// parameter amount 1
#ifdef GL_ES
precision mediump float;
precision mediump int;
#endif

uniform vec4 ps_uniforms_vec4[1];
uniform sampler2D ps_s0;
varying vec4 vFrontColor;
varying vec4 vTexCoord0;

void main()
{
	vec4 colour = texture2D(ps_s0, vTexCoord0.xy) * vFrontColor;
	float tint = clamp(ps_uniforms_vec4[0].x, 0.0, 1.0) * 0.6;
	gl_FragColor = vec4(mix(colour.rgb, vec3(0.3, 0.6, 1.0) * colour.a, tint), colour.a);
}
